/*
 * Keeps a companion's memory journal (facts, player relationships and replay ids) in a versioned
 * binary blob that ends with a SHA-256 digest, and guards the load and save cycle around it.
 * MemoryFact and MemoryRelationship validate every field in their constructors, so a fact built
 * during play and a fact rebuilt from bytes pass the same rules. CompanionMemoryCodec.Encode
 * writes the journal and appends the digest. TryDecode checks size, digest, schema and identity
 * before reading any record, then hands the parsed lists to the journal's Restore.
 * MemoryPersistenceSession must be loaded once before use, keeps a copy of any incoming blob, and
 * after a failure refuses every later load, event and encode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>
    /// Immutable fact tied to one world. The constructor throws on anything out of range, so any
    /// instance has already passed every check below.
    /// </summary>
    public sealed class MemoryFact {
        public string Id { get; }
        public long WorldUid { get; }
        public MemoryCategory Category { get; }
        public MemorySource Source { get; }
        public string Value { get; }
        public long ObservedUtcTicks { get; }
        public long RecheckUtcTicks { get; }
        public float Confidence { get; }
        public string RelatedObject { get; }
        public bool HasPosition { get; }
        public float X { get; }
        public float Z { get; }

        /// <summary>
        /// Prohibitions and player preferences count as standing rules; no other category does.
        /// </summary>
        public bool IsPersistentRule {
            get {
                return Category == MemoryCategory.Prohibition ||
                    Category == MemoryCategory.PlayerPreference;
            }
        }
        /// <summary>
        /// A recheck tick of 0 means the fact never goes stale. Otherwise the fact is current
        /// strictly before that tick: with RecheckUtcTicks 1000, a query at 999 is current and a
        /// query at 1000 is not.
        /// </summary>
        public bool IsCurrent(long utcTicks) {
            return RecheckUtcTicks == 0 || utcTicks < RecheckUtcTicks;
        }

        public MemoryFact(string id, long worldUid, MemoryCategory category, MemorySource source,
            string value, long observedUtcTicks, long recheckUtcTicks = 0, float confidence = 1,
            string relatedObject = "", bool hasPosition = false, float x = 0, float z = 0) {
            // Id and value must be non-blank, but the related object may be empty. The limits
            // count UTF-16 code units, the same character bounds the codec passes when writing and
            // reading.
            ValidateText(id, 64, false);
            ValidateText(value, 384, false);
            ValidateText(relatedObject, 96, true);
            // Ticks must lie within DateTime's range, and a nonzero recheck cannot come before the
            // observation. Confidence must lie in 0..1. Coordinates must be finite and within
            // ±1,000,000 even when hasPosition is false, because x and z are checked in every
            // case.
            if (worldUid == 0 || !Enum.IsDefined(typeof(MemoryCategory), category) ||
                !Enum.IsDefined(typeof(MemorySource), source) || observedUtcTicks <= 0 ||
                observedUtcTicks > DateTime.MaxValue.Ticks ||
                recheckUtcTicks < 0 || recheckUtcTicks > DateTime.MaxValue.Ticks ||
                (recheckUtcTicks != 0 && recheckUtcTicks < observedUtcTicks) ||
                !Finite(confidence) || confidence < 0 || confidence > 1 ||
                !Finite(x) || !Finite(z) || Math.Abs(x) > 1000000f || Math.Abs(z) > 1000000f)
                throw new ArgumentException("Invalid memory fact");
            // Each category demands a source: completed work and social events need a verified
            // game result, and a place visit needs direct observation.
            if ((category == MemoryCategory.WorkConfirmed || category == MemoryCategory.SocialEvent) &&
                source != MemorySource.VerifiedGameResult)
                throw new ArgumentException("Completed work and social events require a verified game result");
            if (category == MemoryCategory.PlaceVisited && source != MemorySource.DirectObservation)
                throw new ArgumentException("A player report cannot become a personal visit");
            Id = id; WorldUid = worldUid; Category = category; Source = source; Value = value;
            ObservedUtcTicks = observedUtcTicks; RecheckUtcTicks = recheckUtcTicks;
            Confidence = confidence; RelatedObject = relatedObject; HasPosition = hasPosition;
            X = x; Z = z;
        }

        /// <summary>
        /// Shared text check, used by facts and by the codec when writing and reading. It rejects
        /// null, over-length text, blank text unless empty is allowed, any control character and
        /// any unpaired surrogate.
        /// </summary>
        internal static void ValidateText(string text, int maximum, bool emptyAllowed) {
            if (text == null || text.Length > maximum ||
                (!emptyAllowed && string.IsNullOrWhiteSpace(text)))
                throw new ArgumentException("Invalid bounded memory text");
            for (var index = 0; index < text.Length; ++index) {
                var ch = text[index];
                if (char.IsControl(ch))
                    throw new ArgumentException("Control character in memory text");
                if (char.IsHighSurrogate(ch)) {
                    // A high surrogate must be followed by a low one, and the pre-increment
                    // consumes that partner so the loop does not test it again. For example, "a"
                    // followed by a lone high surrogate fails, while a complete emoji pair passes.
                    if (index + 1 >= text.Length || !char.IsLowSurrogate(text[++index]))
                        throw new ArgumentException("Invalid Unicode in memory text");
                } else if (char.IsLowSurrogate(ch)) {
                    // A low surrogate reached here had no high surrogate before it.
                    throw new ArgumentException("Invalid Unicode in memory text");
                }
            }
        }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>
    /// Per-player trust record whose internal setters allow later updates inside the assembly. The
    /// constructor accepts only a nonzero player id, trust in 0..1, a non-negative interaction
    /// count and a positive last-event tick within DateTime's range.
    /// </summary>
    public sealed class MemoryRelationship {
        public long PlayerId { get; }
        public float Trust { get; internal set; }
        public int VerifiedInteractions { get; internal set; }
        public long LastEventUtcTicks { get; internal set; }
        internal MemoryRelationship(long playerId, float trust, int interactions,
            long lastEvent) {
            if (playerId == 0 || float.IsNaN(trust) || float.IsInfinity(trust) ||
                trust < 0f || trust > 1f || interactions < 0 || lastEvent <= 0 ||
                lastEvent > DateTime.MaxValue.Ticks)
                throw new ArgumentException("Invalid relationship");
            PlayerId = playerId;
            Trust = trust; VerifiedInteractions = interactions;
            LastEventUtcTicks = lastEvent;
        }
    }

    /// <summary>
    /// Blob layout in write order: magic, schema, world, NPC id, revision, six personality floats,
    /// counted facts, counted relationships, counted replay ids, then a 32-byte SHA-256 of all
    /// preceding bytes. Each text is a ushort UTF-8 byte length followed by those bytes.
    /// </summary>
    public static class CompanionMemoryCodec {
        public const int MaximumBlobBytes = 640 * 1024;
        public const int SchemaVersion = 1;
        const uint Magic = 0x4D4D434C;
        const int DigestBytes = 32;
        /// <summary>
        /// The encoding writes no byte-order mark and throws on invalid bytes instead of
        /// substituting characters, so text survives a round trip unchanged or fails loudly.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 =
            new UTF8Encoding(false, true);

        public static byte[] Encode(CompanionMemoryJournal journal) {
            if (journal == null) throw new ArgumentNullException(nameof(journal));
            using (var stream = new MemoryStream()) {
                // leaveOpen is true so the stream outlives the writer. Disposing the writer
                // flushes it, and only after that are the payload bytes read and the digest
                // appended.
                using (var writer = new BinaryWriter(stream, StrictUtf8, true)) {
                    writer.Write(Magic);
                    writer.Write(SchemaVersion);
                    writer.Write(journal.WorldUid);
                    WriteText(writer, journal.NpcId, 64);
                    writer.Write(journal.Revision);
                    var p = journal.Personality;
                    writer.Write(p.Caution); writer.Write(p.Courage); writer.Write(p.Sociability);
                    writer.Write(p.Curiosity); writer.Write(p.Discipline);
                    writer.Write(p.HomeAttachment);
                    writer.Write(journal.Facts.Count);
                    foreach (var fact in journal.Facts) {
                        // A fact's own world uid is not written; on decode, every fact takes the
                        // blob's world.
                        WriteText(writer, fact.Id, 64);
                        writer.Write((int)fact.Category); writer.Write((int)fact.Source);
                        WriteText(writer, fact.Value, 384);
                        writer.Write(fact.ObservedUtcTicks); writer.Write(fact.RecheckUtcTicks);
                        writer.Write(fact.Confidence);
                        WriteText(writer, fact.RelatedObject, 96);
                        writer.Write(fact.HasPosition); writer.Write(fact.X); writer.Write(fact.Z);
                    }
                    writer.Write(journal.Relationships.Count);
                    foreach (var relation in journal.Relationships) {
                        writer.Write(relation.PlayerId); writer.Write(relation.Trust);
                        writer.Write(relation.VerifiedInteractions);
                        writer.Write(relation.LastEventUtcTicks);
                    }
                    writer.Write(journal.ReplayIds.Count);
                    foreach (var id in journal.ReplayIds) WriteText(writer, id, 64);
                }
                var payload = stream.ToArray();
                // The bound includes the digest, so a finished blob never exceeds
                // MaximumBlobBytes, the same ceiling TryDecode accepts.
                if (payload.Length + DigestBytes > MaximumBlobBytes)
                    throw new InvalidOperationException("Memory exceeds persistence bound");
                using (var digest = SHA256.Create()) {
                    var hash = digest.ComputeHash(payload);
                    // The stream position is already at the end of the payload, so the hash is
                    // appended after it and the second ToArray returns payload plus digest.
                    stream.Write(hash, 0, hash.Length);
                }
                return stream.ToArray();
            }
        }
        public static bool TryDecode(byte[] blob, long expectedWorld, string expectedNpcId,
            out CompanionMemoryJournal journal, out string error) {
            journal = null; error = "";
            try {
                // The 90-byte minimum keeps blob.Length - DigestBytes positive for the hash range
                // and the payload slice below.
                if (blob == null || blob.Length < 90 || blob.Length > MaximumBlobBytes)
                    throw new InvalidDataException("Invalid memory size");
                using (var digest = SHA256.Create()) {
                    var actual = digest.ComputeHash(blob, 0, blob.Length - DigestBytes);
                    // All 32 digest bytes are compared with no early exit; XOR marks each
                    // differing byte and OR accumulates it, so any mismatch leaves difference
                    // nonzero.
                    var difference = 0;
                    for (var index = 0; index < DigestBytes; ++index)
                        difference |= actual[index] ^ blob[blob.Length - DigestBytes + index];
                    if (difference != 0) throw new InvalidDataException("Memory checksum mismatch");
                }
                // The read-only stream covers only the payload, so the digest is never parsed and
                // the final position check compares against the payload end.
                using (var stream = new MemoryStream(blob, 0, blob.Length - DigestBytes, false))
                using (var reader = new BinaryReader(stream, StrictUtf8)) {
                    if (reader.ReadUInt32() != Magic || reader.ReadInt32() != SchemaVersion)
                        throw new InvalidDataException(
                            "Unknown memory schema; original blob retained");
                    var world = reader.ReadInt64(); var npc = ReadText(reader, 64);
                    // A valid blob that belongs to another world or companion is refused, not
                    // merged.
                    if (world != expectedWorld || npc != expectedNpcId)
                        throw new InvalidDataException("Memory identity/world mismatch");
                    var revision = reader.ReadInt64();
                    var personality = new CompanionPersonality(
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var restored = new CompanionMemoryJournal(world, npc, personality);
                    // Facts are capped at 256, relationships at 32 and replay ids at 512 before
                    // each list is allocated, so list capacities stay bounded.
                    var factCount = ReadCount(reader, 256);
                    var facts = new List<MemoryFact>(factCount);
                    for (var index = 0; index < factCount; ++index) {
                        var id = ReadText(reader, 64);
                        var category = (MemoryCategory)reader.ReadInt32();
                        var source = (MemorySource)reader.ReadInt32();
                        var value = ReadText(reader, 384);
                        var observed = reader.ReadInt64(); var recheck = reader.ReadInt64();
                        var confidence = reader.ReadSingle();
                        var related = ReadText(reader, 96);
                        var hasPosition = reader.ReadByte();
                        if (hasPosition > 1) throw new InvalidDataException("Invalid memory position flag");
                        // C# evaluates arguments left to right, so X and Z are read after the
                        // flag, in the order Encode wrote them. The MemoryFact constructor then
                        // applies all fact rules, and category or source values outside their
                        // enums fail there.
                        facts.Add(new MemoryFact(id, world, category, source, value, observed,
                            recheck, confidence, related, hasPosition == 1,
                            reader.ReadSingle(), reader.ReadSingle()));
                    }
                    var relationCount = ReadCount(reader, 32);
                    var relationships = new List<MemoryRelationship>(relationCount);
                    for (var index = 0; index < relationCount; ++index)
                        relationships.Add(new MemoryRelationship(reader.ReadInt64(), reader.ReadSingle(),
                            reader.ReadInt32(), reader.ReadInt64()));
                    var replayCount = ReadCount(reader, 512);
                    var replay = new List<string>(replayCount);
                    for (var index = 0; index < replayCount; ++index) {
                        var value = ReadText(reader, 64);
                        // ReadText accepts empty text, but a replay id must also be non-blank.
                        MemoryFact.ValidateText(value, 64, false);
                        replay.Add(value);
                    }
                    // Every payload byte must be consumed; leftover bytes mean the layout does not
                    // match this schema.
                    if (stream.Position != stream.Length)
                        throw new InvalidDataException("Unexpected trailing memory fields");
                    // Restore runs only after the whole payload has parsed, so a failure partway
                    // through leaves journal null.
                    restored.Restore(revision, facts, relationships, replay);
                    journal = restored; return true;
                }
            } catch (Exception failure) when (
                failure is InvalidDataException || failure is IOException ||
                failure is ArgumentException || failure is OverflowException ||
                failure is InvalidOperationException) {
                // Only the listed exception types become a false result carrying their message.
                // EndOfStreamException falls under IOException, and invalid UTF-8 under
                // ArgumentException. Any other exception propagates to the caller.
                error = failure.Message; return false;
            }
        }
        /// <summary>
        /// Rejects negative counts and counts above the given maximum before any loop or allocation
        /// uses them.
        /// </summary>
        static int ReadCount(BinaryReader reader, int maximum) {
            var value = reader.ReadInt32();
            if (value < 0 || value > maximum) throw new InvalidDataException("Memory count exceeds bound");
            return value;
        }
        static void WriteText(BinaryWriter writer, string value, int maximumCharacters) {
            MemoryFact.ValidateText(value, maximumCharacters, true);
            var bytes = StrictUtf8.GetBytes(value); writer.Write((ushort)bytes.Length); writer.Write(bytes);
        }
        static string ReadText(BinaryReader reader, int maximumCharacters) {
            var length = reader.ReadUInt16();
            // A UTF-8 code point takes at most 4 bytes, so maximumCharacters * 4 bounds the byte
            // length. The exact character limit is enforced after decoding by ValidateText.
            if (length > maximumCharacters * 4) throw new InvalidDataException("Memory string exceeds bound");
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is turned into EndOfStreamException here.
            if (bytes.Length != length) throw new EndOfStreamException();
            var value = StrictUtf8.GetString(bytes);
            MemoryFact.ValidateText(value, maximumCharacters, true);
            return value;
        }
    }

    /// <summary>
    /// Owns one journal's load and save lifecycle. Load must succeed once before EnsureGameEvent or
    /// TryEncode do anything. A failure is sticky: from then on every call returns false.
    /// </summary>
    public sealed class MemoryPersistenceSession {
        byte[] originalBlob;
        public CompanionMemoryJournal Journal { get; private set; }
        public string OriginalError { get; private set; } = "";
        public bool Failed { get; private set; }
        /// <summary>
        /// Callers receive a copy, so they cannot alter the retained bytes.
        /// </summary>
        public byte[] OriginalBlob { get { return originalBlob == null ? null : (byte[])originalBlob.Clone(); } }
        public bool Load(byte[] existing, long worldUid, string npcId) {
            if (Failed) return false;
            if (Journal != null) throw new InvalidOperationException("Memory session already loaded");
            // No saved data means a fresh, empty journal. An ArgumentException from the journal
            // constructor fails the session instead of propagating.
            if (existing == null) {
                try { Journal = new CompanionMemoryJournal(worldUid, npcId); return true; }
                catch (ArgumentException failure) { Fail(failure.Message); return false; }
            }
            // The incoming bytes are copied before decoding, so they remain available through
            // OriginalBlob even if decoding fails and the session is marked failed.
            originalBlob = (byte[])existing.Clone();
            if (CompanionMemoryCodec.TryDecode(existing, worldUid, npcId, out var decoded, out var error)) {
                Journal = decoded; return true;
            }
            Fail(error); return false;
        }
        public void Fail(string error) {
            // Only the first error is recorded; later calls to Fail leave it unchanged.
            if (Failed) return; Failed = true; OriginalError = error;
        }
        public bool EnsureGameEvent(string operationId, MemoryGameEvent kind, long playerId,
            string description, long utcTicks, Func<bool> persist) {
            // Admits the event into the journal and, unless the admission is Rejected, calls
            // persist. The result is true only when persist returns true and nothing failed the
            // session during that call, for example a failing TryEncode inside persist.
            if (Failed || Journal == null || persist == null) return false;
            MemoryEventAdmission admission;
            try {
                admission = Journal.AdmitGameEvent(operationId, kind, playerId, description, utcTicks);
            } catch (ArgumentException) {
                // An argument error rejects only this event. An InvalidOperationException from the
                // journal fails the whole session.
                return false;
            } catch (InvalidOperationException failure) { Fail(failure.Message); return false; }
            if (admission == MemoryEventAdmission.Rejected) return false;
            // Exceptions thrown by the callback that are not among the filtered types propagate
            // without failing the session.
            try { return persist() && !Failed; }
            catch (Exception failure) when (
                failure is IOException || failure is ArgumentException ||
                failure is InvalidOperationException) {
                Fail(failure.Message); return false;
            }
        }
        /// <summary>
        /// Encoding errors, including exceeding the size bound, fail the session, so no later
        /// encode or event runs.
        /// </summary>
        public bool TryEncode(out byte[] bytes) {
            bytes = null;
            if (Failed || Journal == null) return false;
            try { bytes = CompanionMemoryCodec.Encode(Journal); return true; }
            catch (Exception failure) when (
                failure is IOException || failure is ArgumentException ||
                failure is InvalidOperationException) {
                Fail(failure.Message); return false;
            }
        }
    }
}
