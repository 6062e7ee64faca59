/*
 * Keeps source memory in world mod data and feeds it from other subsystems. ResourceSourceJournal
 * loads the stored blob through ResourceSourceCodec and replaces undecodable data with empty
 * memory, keeping one diagnostic copy. It watches two version counters of the memory to decide
 * when a save is due. Durable changes make it due at once, refresh-only changes after
 * RefreshWriteSeconds when the caller asks ShouldFlush. ResourceSourceFeed converts observed
 * places, harvest block reasons and native targets into sightings, absence marks, failure kinds
 * and weighted dangers.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Persists source memory in the world's mod data.
    /// MaterialVersion covers durable knowledge; TouchVersion covers every save.
    /// </summary>
    public sealed class ResourceSourceJournal
    {
        /// <summary>
        /// Load reads this key and Flush overwrites it. After a decode failure, the old blob goes
        /// to BackupKey rather than being kept here.
        /// </summary>
        public const string Key = "lc_srcmem_v1";
        public const string BackupKey = "lc_srcmem_v1_bad";
        /// <summary>
        /// A bad blob larger than this is not copied at all, and the recovery note records that.
        /// </summary>
        public const int BackupLimitBytes = 256 * 1024;
        /// <summary>Confidence/quantity may refresh slowly without making knowledge "new".</summary>
        public const double RefreshWriteSeconds = 60.0;

        /// <summary>
        /// Zero until the first successful Flush, so a refresh pending before any save becomes due
        /// once the caller's clock reaches 60 seconds.
        /// </summary>
        private double lastSaveSeconds;
        /// <summary>
        /// Last version values acknowledged by NoteChanges. The constructor starts them at the
        /// memory's current values, so a freshly loaded journal is neither dirty nor
        /// refresh-pending.
        /// </summary>
        private long seenMaterial;
        private long seenTouch;

        public ResourceSourceMemory Memory { get; }
        /// <summary>
        /// Only a failed decode in Load sets the note, so this stays false when the key is missing
        /// or decodes correctly.
        /// </summary>
        public bool Recovered { get { return RecoveryNote.Length > 0; } }
        public bool Dirty { get; private set; }
        public bool RefreshPending { get; private set; }
        public bool NeedsFlush { get { return Dirty || RefreshPending; } }
        public string Diagnostic { get { return (RecoveryNote.Length == 0 ? "" : RecoveryNote + " ") + SaveError; } }
        public string RecoveryNote { get; private set; } = "";
        public string SaveError { get; private set; } = "";

        private ResourceSourceJournal(ResourceSourceMemory memory)
        {
            Memory = memory;
            seenMaterial = memory.MaterialVersion;
            seenTouch = memory.TouchVersion;
        }

        /// <summary>
        /// Corrupt or world-mismatched blobs are replaced by empty current-world memory.
        /// A bounded copy is kept for diagnosis, but the key is never trusted afterward.
        /// </summary>
        public static ResourceSourceJournal Load(IPlaceJournalStore store, long worldUid, out string error)
        {
            if (store == null) throw new ArgumentNullException("store");
            error = "";
            byte[] blob;
            // A storage read failure returns null with error set. A blob that cannot be decoded
            // still yields a journal.
            try { blob = store.Read(Key); }
            catch (Exception ex)
            {
                error = "Память источников не прочитана: " + ex.Message;
                return null;
            }
            // No stored value yields empty memory that is not dirty, so nothing is written until
            // the memory changes.
            if (blob == null) return new ResourceSourceJournal(new ResourceSourceMemory(worldUid));
            if (ResourceSourceCodec.TryDecode(blob, worldUid, out ResourceSourceMemory memory, out string decodeError))
                return new ResourceSourceJournal(memory);

            // Dirty makes the next Flush overwrite Key with this empty memory, so the bad blob is
            // replaced at the first save.
            ResourceSourceJournal journal = new ResourceSourceJournal(new ResourceSourceMemory(worldUid)) { Dirty = true };
            string backup = "копия сохранена для диагностики";
            // Backup failures only change the note and never stop the load. In this path error
            // stays empty and the decode message goes into RecoveryNote.
            try
            {
                // Never overwrite an older diagnostic copy with a newer bad payload.
                if (blob.Length > BackupLimitBytes)
                    backup = "копия слишком велика и не сохранена";
                else if (store.Read(BackupKey) == null)
                    store.Write(BackupKey, blob);
                else
                    backup = "прежняя диагностическая копия сохранена";
            }
            catch (Exception ex) { backup = "копию сохранить не удалось: " + ex.Message; }
            journal.RecoveryNote = "Память источников была повреждена или чужая и сброшена (" +
                decodeError + "); " + backup + ".";
            return journal;
        }

        /// <summary>
        /// Must run before ShouldFlush, which reads only the flags; a version change not yet noted
        /// here is invisible to it. For example, MaterialVersion moving from 5 to 6 sets Dirty.
        /// Flush calls this itself.
        /// </summary>
        public void NoteChanges()
        {
            if (Memory.MaterialVersion != seenMaterial) { Dirty = true; seenMaterial = Memory.MaterialVersion; }
            if (Memory.TouchVersion != seenTouch) { RefreshPending = true; seenTouch = Memory.TouchVersion; }
        }

        /// <summary>Marks a change made outside the memory's own versioning.</summary>
        public void MarkDirty()
        {
            Dirty = true;
        }

        /// <summary>True for material facts now, and for refreshes only after RefreshWriteSeconds.</summary>
        public bool ShouldFlush(double nowSeconds)
        {
            // Example: after a save at 100 s with only a refresh pending, this is false at 150 and
            // true from 160. Dirty makes it true at once.
            return Dirty || (RefreshPending && nowSeconds - lastSaveSeconds >= RefreshWriteSeconds);
        }

        /// <summary>
        /// Writes whenever anything is pending and ignores the refresh delay; that delay applies
        /// only when the caller checks ShouldFlush first.
        /// </summary>
        public bool Flush(IPlaceJournalStore store, double nowSeconds)
        {
            if (store == null) throw new ArgumentNullException("store");
            NoteChanges();
            if (!NeedsFlush) return true;
            try
            {
                // Encode throws for too many or invalid records or an oversized payload. The catch
                // below leaves both flags set, so a later Flush tries again.
                byte[] blob = ResourceSourceCodec.Encode(Memory);
                store.Write(Key, blob);
                // Verify by reading back exactly what was written.
                byte[] readback = store.Read(Key);
                // A missing or different read-back counts as a failed save and leaves the flags
                // set.
                if (readback == null || !readback.AsSpan().SequenceEqual(blob))
                    throw new InvalidOperationException("read-back differs from the saved memory");
                // Flags, save time and error are cleared only after the read-back matched.
                Dirty = false;
                RefreshPending = false;
                lastSaveSeconds = nowSeconds;
                SaveError = "";
                return true;
            }
            catch (Exception ex)
            {
                // Store failures and encode failures both land here. The message replaces any
                // earlier one and appears in Diagnostic.
                SaveError = "Память источников не сохранена: " + ex.Message;
                return false;
            }
        }
    }

    public static class ResourceSourceFeed
    {
        /// <summary>Status text reported when nothing suitable was found in the loaded area.</summary>
        public const string NothingInLoadedAreaReason = "В загруженной части заданного радиуса нет подходящей нативной цели добычи";

        /// <summary>Ordinal and case-sensitive: do not infer a clean negative from general prose.</summary>
        public static bool IsCleanNothingFound(string status)
        {
            // A null status is never a clean negative. The reason must open the status exactly,
            // and anything may follow it.
            return status != null && status.StartsWith(NothingInLoadedAreaReason, StringComparison.Ordinal);
        }

        /// <summary>
        /// Any reason not listed, including values added later to the enum, maps to
        /// SourceFailure.None.
        /// </summary>
        public static SourceFailure FailureOf(HarvestBlockReason reason)
        {
            switch (reason)
            {
                case HarvestBlockReason.SwingDenied:
                case HarvestBlockReason.NoPath:
                case HarvestBlockReason.ApproachStalled:
                    return SourceFailure.Unreachable;
                case HarvestBlockReason.Unusable:
                case HarvestBlockReason.Futile:
                    // The source was seen, but the current tool/level/target is unusable.
                    return SourceFailure.Unusable;
                default:
                    return SourceFailure.None;
            }
        }

        /// <summary>
        /// Returns how many changes took effect: absence marks that MarkAbsent accepted plus
        /// sightings that were added, refreshed or upgraded. Other SourceChange results are not
        /// counted.
        /// </summary>
        public static int FromPlaces(ResourceSourceMemory memory, ObservedPlaceBook book,
                                     long sinceTicks, bool surveyActive,
                                     Func<float, float, ushort> biomeAt = null)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            if (book == null) throw new ArgumentNullException("book");
            int changed = 0;
            foreach (ObservedPlace place in book.Places)
            {
                if (!ResourceSourceRules.TryFromPlace(place.Kind, place.Detail, out SourceResource resource))
                    continue;
                // A place last observed exactly at sinceTicks is still processed.
                if (place.LastObservedTicks < sinceTicks) continue;
                bool trusted = place.Source == ObservedPlaceSource.GivenByPlayer;
                if (place.Condition == ObservedPlaceCondition.Gone)
                {
                    ResourceSource near = FindFor(memory, resource, place);
                    // A player-given place never marks a remembered source absent. A Gone place
                    // never becomes a sighting, whoever reported it.
                    if (near != null && !trusted && memory.MarkAbsent(near.Id, place.LastObservedTicks))
                        changed++;
                    continue;
                }
                // Quantity is at least 1. Depleted maps to the Depleted state and every other
                // condition to Present. Knowledge prefers player-shared, then survey, then
                // self-seen.
                var sighting = new SourceSighting
                {
                    Resource = resource,
                    X = place.X,
                    Y = place.Y,
                    Z = place.Z,
                    ObjectUser = place.ObjectUser,
                    ObjectId = place.ObjectId,
                    Quantity = Math.Max(1, place.Quantity),
                    State = place.Condition == ObservedPlaceCondition.Depleted
                        ? SourceState.Depleted : SourceState.Present,
                    Knowledge = trusted ? SourceKnowledge.SharedByPlayer
                        : surveyActive ? SourceKnowledge.Survey : SourceKnowledge.SelfSeen,
                    Confidence = place.Confidence
                };
                // The biome is looked up only for places the companion observed itself.
                if (!trusted && biomeAt != null) sighting.Biome = biomeAt(place.X, place.Z);
                // Only the change kind matters for the count, so Observe's out value is discarded.
                SourceChange change = memory.Observe(sighting, place.LastObservedTicks, out _);
                if (change == SourceChange.Added || change == SourceChange.Refreshed ||
                    change == SourceChange.Upgraded) changed++;
            }
            return changed;
        }

        private static ResourceSource FindFor(ResourceSourceMemory memory, SourceResource resource, ObservedPlace place)
        {
            // An exact object match wins. If there is none, or the place has no id, the nearest
            // source within 1 beyond the resource's cluster radius is used.
            if (place.HasObjectId)
            {
                foreach (ResourceSource source in memory.Sources)
                    if (source.Resource == resource && source.ObjectUser == place.ObjectUser
                        && source.ObjectId == place.ObjectId) return source;
            }
            return memory.FindNearest(resource, place.X, place.Z, ResourceSourceRules.ClusterRadius(resource) + 1f);
        }

        public static List<SourceDanger> DangersFrom(ObservedPlaceBook book)
        {
            if (book == null) throw new ArgumentNullException("book");
            var result = new List<SourceDanger>();
            // Only danger places with no condition that were observed by the NPC itself become
            // dangers; player-given ones are left out.
            foreach (ObservedPlace place in book.Places)
                if (place.Kind == ObservedPlaceKind.Danger && place.Condition == ObservedPlaceCondition.None &&
                    place.Source == ObservedPlaceSource.ObservedByNpc)
                {
                    bool permanent = place.Persistence == ObservedPlacePersistence.Permanent;
                    // Permanent dangers weigh 60; others 15 plus 5 per extra sighting, at most 45.
                    int weight = permanent ? 60
                        : Math.Min(45, 15 + 5 * (Math.Max(1, place.Quantity) - 1));
                    // For example, a quantity of 4 gives 15 + 15 = 30, and the 45 cap is reached
                    // at 7. A quantity of 0 counts as 1, giving 15.
                    result.Add(new SourceDanger
                    {
                        X = place.X,
                        Z = place.Z,
                        ObservedTicks = place.LastObservedTicks,
                        Weight = weight,
                        Permanent = permanent
                    });
                }
            return result;
        }

        public static SourceSighting FromNativeTarget(SourceResource resource, float x, float y, float z,
                                                      long user, uint id, int toolTier, ushort biome)
        {
            // Loose wood is not tracked by object identity.
            bool looseWood = resource == SourceResource.Wood;
            // A tier outside 0..16 clears HasToolTier but is still clamped into ToolTier, so -1
            // stores 0 and 20 stores 16.
            return new SourceSighting
            {
                Resource = resource,
                X = x,
                Y = y,
                Z = z,
                ObjectUser = looseWood ? 0L : user,
                ObjectId = looseWood ? 0u : id,
                // The remaining stock is not known from a native target.
                Quantity = 1,
                QuantityUnknown = true,
                State = SourceState.Present,
                Knowledge = SourceKnowledge.SelfSeen,
                HasToolTier = toolTier >= 0 && toolTier <= 16,
                ToolTier = (byte)Math.Max(0, Math.Min(16, toolTier)),
                Biome = biome
            };
        }
    }
}
