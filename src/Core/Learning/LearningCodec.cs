/*
 * Turns a LearningBook into a versioned binary payload followed by a SHA-256 digest of that
 * payload, and reads it back. Encode writes the header, the rows in the canonical order from
 * Preferences and the replay IDs oldest first, and refuses output above MaximumBlobBytes.
 * TryDecode checks size and digest, then schema and the caller's expected identity. It parses each
 * field within bounds, requires canonical row order and no trailing bytes, and hands the values to
 * LearningBook.Restore for the semantic checks. Expected failures return false with an error
 * message instead of throwing.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>Reads and writes the checksummed binary learning payload.</summary>
    public static class LearningCodec
    {
        /// <summary>Current schema number.</summary>
        public const int SchemaVersion = 1;
        /// <summary>Durable maximum blob length, including the checksum.</summary>
        public const int MaximumBlobBytes = 131072;
        /// <summary>
        /// The first field of every payload; TryDecode rejects a blob whose first four bytes
        /// differ.
        /// </summary>
        private const uint Magic = 0x4E52434C;
        private const int DigestBytes = 32;
        /// <summary>
        /// Writes no byte-order mark and sets throwOnInvalidBytes, so invalid UTF-8 or unpaired
        /// surrogates throw instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>Encodes bounded canonical contract order and appends a SHA-256 checksum of the raw data.</summary>
        public static byte[] Encode(LearningBook book)
        {
            if (book == null)
            {
                throw new ArgumentNullException(nameof(book));
            }
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed and flushed, so
                // the digest can be appended below.
                using (var writer = new BinaryWriter(stream, Utf8, true))
                {
                    writer.Write(Magic);
                    writer.Write(SchemaVersion);
                    writer.Write(book.WorldUid);
                    Write(writer, book.NpcId, LearningRules.MaximumKeyCharacters);
                    writer.Write(book.PlayerId);
                    writer.Write(book.Revision);
                    writer.Write(book.EvictedTotal);
                    writer.Write(book.LastInputTicks);
                    writer.Write(book.ObservationFloorTicks);
                    // Rows come sorted by topic and ordinal key, and TryDecode rejects any other
                    // order, so equal books encode to equal bytes.
                    var entries = book.Preferences;
                    writer.Write(entries.Count);
                    foreach (var p in entries)
                    {
                        // Topic and evidence take one byte each, and the bool Corrected is also
                        // written as one byte, 0 or 1.
                        writer.Write((byte)p.Topic);
                        Write(writer, p.Key, LearningRules.MaximumKeyCharacters);
                        writer.Write(p.Value);
                        writer.Write(p.Support);
                        writer.Write(p.Samples);
                        writer.Write(p.Confidence);
                        Write(writer, p.Reason, LearningRules.MaximumReasonCharacters);
                        writer.Write((byte)p.Evidence);
                        writer.Write(p.Corrected);
                        writer.Write(p.FirstTicks);
                        writer.Write(p.LastTicks);
                    }
                    // IDs go out in admission order, so the restored window trims the same oldest
                    // ID first.
                    writer.Write(book.ReplayIds.Count);
                    foreach (var id in book.ReplayIds)
                    {
                        Write(writer, id, LearningRules.MaximumKeyCharacters);
                    }
                }
                // Runs after the writer's using block has ended, so every field has been flushed.
                var raw = stream.ToArray();
                byte[] data;
                // The limit includes the 32-byte digest, which matches the check in TryDecode.
                if (raw.Length + DigestBytes > MaximumBlobBytes)
                {
                    throw new InvalidOperationException("Learning exceeds persistence bound");
                }
                using (var hash = SHA256.Create())
                {
                    data = hash.ComputeHash(raw);
                }
                // The stream position is still at the end of the payload, so the digest lands
                // right after it.
                stream.Write(data, 0, data.Length);
                return stream.ToArray();
            }
        }

        /// <summary>Verifies the checksum and identity of a blob without advancing writer state.</summary>
        public static bool TryDecode(byte[] blob, long worldUid, string npcId, long playerId, out LearningBook book, out string error)
        {
            book = null;
            error = "";
            try
            {
                // Size limits are checked before hashing, and the lower bound also ensures the
                // digest slice below exists.
                if (blob == null || blob.Length < 92 || blob.Length > MaximumBlobBytes)
                {
                    throw new InvalidDataException("Invalid learning size");
                }
                using (var hash = SHA256.Create())
                {
                    // Hashes everything except the last 32 bytes, which hold the stored digest.
                    var expected = hash.ComputeHash(blob, 0, blob.Length - DigestBytes);
                    var difference = 0;
                    for (var index = 0; index < DigestBytes; index++)
                    {
                        // Gathers differences over all 32 bytes instead of stopping at the first
                        // mismatch.
                        difference |= expected[index] ^ blob[blob.Length - DigestBytes + index];
                    }
                    if (difference != 0)
                    {
                        throw new InvalidDataException("Learning checksum mismatch");
                    }
                }
                // The reader sees only the payload, read-only, so the digest is never parsed as
                // fields.
                using (var stream = new MemoryStream(blob, 0, blob.Length - DigestBytes, false))
                using (var reader = new BinaryReader(stream, Utf8))
                {
                    // An unknown magic or schema fails without changing anything, and the message
                    // tells callers to keep the blob.
                    if (reader.ReadUInt32() != Magic || reader.ReadInt32() != SchemaVersion)
                    {
                        throw new InvalidDataException("Unknown learning schema; keep original blob");
                    }
                    var file = reader.ReadInt64();
                    var npc = Read(reader, LearningRules.MaximumKeyCharacters);
                    var player = reader.ReadInt64();
                    // The identity must match what the caller expects, so a valid blob for another
                    // world, NPC or player is refused.
                    if (file != worldUid || npc != npcId || player != playerId)
                    {
                        throw new InvalidDataException("Learning identity mismatch");
                    }
                    // The constructor validates the identity again and throws ArgumentException on
                    // failure.
                    var decoded = new LearningBook(file, npc, player);
                    var revision = reader.ReadInt64();
                    var evicted = reader.ReadInt64();
                    var last = reader.ReadInt64();
                    var floor = reader.ReadInt64();
                    // Count rejects negative counts and counts above the bound before the list is
                    // allocated.
                    var count = Count(reader, LearningRules.MaximumPreferences);
                    var preferences = new System.Collections.Generic.List<LearningPreference>(count);
                    var previousTopic = default(LearningTopic);
                    string previousKey = "";
                    for (var index = 0; index < count; index++)
                    {
                        var topic = (LearningTopic)reader.ReadByte();
                        var key = Read(reader, LearningRules.MaximumKeyCharacters);
                        // Each record must sort strictly after the previous one by topic byte and
                        // ordinal key. This rejects both duplicates and any order Encode would not
                        // produce.
                        if (index > 0 && ((byte)topic < (byte)previousTopic || (topic == previousTopic && StringComparer.Ordinal.Compare(key, previousKey) <= 0)))
                        {
                            throw new InvalidDataException("Noncanonical learning records");
                        }
                        // The empty reason and zero ticks are placeholders that the initializer
                        // and the reads below replace. Topic and evidence bytes are cast unchecked
                        // here and validated by Restore.
                        var preference = new LearningPreference(topic, key, reader.ReadInt32(), "", 0)
                        {
                            Support = reader.ReadInt32(),
                            Samples = reader.ReadInt32(),
                            Confidence = reader.ReadInt32(),
                            Reason = Read(reader, LearningRules.MaximumReasonCharacters),
                            Evidence = (LearningEvidence)reader.ReadByte()
                        };
                        // Only 0 and 1 are accepted for the flag.
                        var corrected = reader.ReadByte();
                        if (corrected > 1)
                        {
                            throw new InvalidDataException("Invalid learning flag");
                        }
                        preference.Corrected = corrected == 1;
                        preference.FirstTicks = reader.ReadInt64();
                        preference.LastTicks = reader.ReadInt64();
                        preferences.Add(preference);
                        previousTopic = topic;
                        previousKey = key;
                    }
                    var replayCount = Count(reader, LearningRules.MaximumReplayIds);
                    var replay = new System.Collections.Generic.List<string>(replayCount);
                    for (var index = 0; index < replayCount; index++)
                    {
                        replay.Add(Read(reader, LearningRules.MaximumKeyCharacters));
                    }
                    // Extra bytes between the last field and the digest make the blob invalid.
                    if (stream.Position != stream.Length)
                    {
                        throw new InvalidDataException("Trailing learning fields");
                    }
                    // Restore applies the semantic rules and throws ArgumentException, which is
                    // caught below.
                    decoded.Restore(revision, evicted, last, floor, preferences, replay);
                    book = decoded;
                    return true;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is ArgumentException || exception is IOException || exception is OverflowException || exception is InvalidOperationException)
            {
                // Truncation surfaces as EndOfStreamException, an IOException, and invalid UTF-8
                // as DecoderFallbackException, an ArgumentException, so both give a false return.
                // Exception types outside the filter propagate.
                error = exception.Message;
                return false;
            }
        }

        private static int Count(BinaryReader reader, int maximum)
        {
            var value = reader.ReadInt32();
            // Serves both record counts and string byte lengths.
            if (value < 0 || value > maximum)
            {
                throw new InvalidDataException("Learning count exceeds bound");
            }
            return value;
        }

        private static void Write(BinaryWriter writer, string text, int maximum)
        {
            // Encode does not catch this, so invalid text in a book makes Encode throw.
            if (!LearningRules.Text(text, maximum))
            {
                throw new ArgumentException("Invalid learning text");
            }
            var raw = Utf8.GetBytes(text);
            // The length prefix is the UTF-8 byte count, not the character count.
            writer.Write(raw.Length);
            writer.Write(raw);
        }

        private static string Read(BinaryReader reader, int maximum)
        {
            // Allows four bytes per character, which is more than any valid text of maximum
            // characters needs. Example: a 64-character key may claim up to 256 bytes.
            var length = Count(reader, maximum * 4);
            // Checked against the remaining bytes so that ReadBytes cannot return a short array.
            if (length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("Truncated learning text");
            }
            var raw = reader.ReadBytes(length);
            var text = Utf8.GetString(raw);
            // The decoded text must still pass the same rules Write enforced.
            if (!LearningRules.Text(text, maximum))
            {
                throw new InvalidDataException("Invalid learning text");
            }
            return text;
        }
    }
}
