/*
 * Converts an ObservedPlaceBook to a byte blob and back. The blob holds a little-endian header
 * (marker, schema, world id, next id, eviction total and record count), then one fixed-layout
 * record per place with a length-prefixed ASCII detail, then a SHA-256 digest of all those bytes.
 * Encode checks each place, writes the payload, appends the digest and refuses any blob over
 * MaximumBytes. TryDecode checks the size, the digest, the marker and schema, the world, the
 * count, each record, and then that no bytes are left over. Only after that does it pass the
 * values to ObservedPlaceBook.TryRestore, and it reports failures through its error string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>Versioned codec журнала меток с identity мира и checksum.</summary>
    public static class ObservedPlaceCodec
    {
        /// <summary>
        /// TryDecode accepts only this exact value, so a blob whose schema field differs is refused
        /// before any record is read.
        /// </summary>
        public const int Schema = 1;
        /// <summary>
        /// This bound covers the payload plus the 32-byte digest. Encode and TryDecode both enforce
        /// it.
        /// </summary>
        public const int MaximumBytes = 65536;
        /// <summary>
        /// A fixed first value that TryDecode compares before anything else. A blob whose digest is
        /// correct but which starts with another value is rejected as not a journal.
        /// </summary>
        private const uint Magic = 0x4C50434CU;
        /// <summary>
        /// The header is 32 bytes: a uint marker, int schema, long world id, int next id, long
        /// evicted total and int count, in that order. With the digest, any blob under 64 bytes is
        /// rejected before hashing.
        /// </summary>
        private const int HeaderBytes = 4 + 4 + 8 + 4 + 8 + 4;
        private const int DigestBytes = 32;
        /// <summary>
        /// This is the smallest record, 62 bytes: every field TryDecode reads, plus a one-byte
        /// detail length with an empty detail. It lets a header that claims more records than the
        /// payload can hold be rejected up front.
        /// </summary>
        private const int MinimumRecordBytes =
            4 + 1 + 1 + 1 + 1 + 1 + 2 + 2 + 12 + 8 + 8 + 8 + 8 + 4 + 1;

        /// <summary>
        /// Throws on a null book, on more than MaximumPlaces entries, or on the first place whose
        /// Valid is false, so no blob is returned for such a book. Field order here must match the
        /// reads in TryDecode exactly.
        /// </summary>
        public static byte[] Encode(ObservedPlaceBook book)
        {
            if (book == null) throw new ArgumentNullException("book");
            if (book.Count > ObservedPlaceRules.MaximumPlaces) throw new ArgumentException("Too many places");
            byte[] payload;
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory, Encoding.ASCII, true))
            {
                writer.Write(Magic);
                writer.Write(Schema);
                writer.Write(book.WorldUid);
                writer.Write(book.NextId);
                writer.Write(book.EvictedTotal);
                // Count is written before the loop. TryDecode reads exactly that many records and
                // then requires the payload to end, so the number of places enumerated must equal
                // Count.
                writer.Write(book.Count);
                foreach (ObservedPlace place in book.Places)
                {
                    if (!place.Valid) throw new ArgumentException("Invalid place record " + place.Id);
                    writer.Write(place.Id);
                    writer.Write((byte)place.Kind);
                    writer.Write((byte)place.Source);
                    writer.Write((byte)place.Persistence);
                    writer.Write((byte)place.Condition);
                    writer.Write(place.Confidence);
                    writer.Write((ushort)place.Quantity);
                    writer.Write((ushort)place.Observations);
                    writer.Write(place.X);
                    writer.Write(place.Y);
                    writer.Write(place.Z);
                    writer.Write(place.FirstObservedTicks);
                    writer.Write(place.LastObservedTicks);
                    writer.Write(place.SharedTicks);
                    writer.Write(place.ObjectUser);
                    writer.Write(place.ObjectId);
                    // The detail is written as a one-byte length followed by its ASCII bytes.
                    // TryDecode rejects any length above MaximumDetail (32).
                    byte[] detailBytes = Encoding.ASCII.GetBytes(place.Detail);
                    writer.Write((byte)detailBytes.Length);
                    writer.Write(detailBytes);
                }
                payload = memory.ToArray();
            }
            // The checked keyword makes an overflow in the total size throw instead of wrapping.
            byte[] blob = new byte[checked(payload.Length + DigestBytes)];
            Buffer.BlockCopy(payload, 0, blob, 0, payload.Length);
            using (SHA256 sha = SHA256.Create())
            {
                // The last 32 bytes are the SHA-256 of the payload, which TryDecode recomputes
                // over everything before them.
                Buffer.BlockCopy(sha.ComputeHash(payload), 0, blob, payload.Length, DigestBytes);
            }
            // The bound is tested only once the whole blob is built. Exceeding it throws instead
            // of returning, so a caller that stores only the returned blob leaves what was already
            // saved unchanged.
            if (blob.Length > MaximumBytes) throw new InvalidOperationException("Place journal exceeds its persistence bound; existing saved data retained");
            return blob;
        }

        /// <summary>
        /// Returns false with book null and error set whenever the blob is malformed, damaged or
        /// belongs to another world. The error is the caught exception's message or TryRestore's
        /// reason. Exception types other than the four caught below still propagate.
        /// </summary>
        public static bool TryDecode(byte[] blob, long worldUid, out ObservedPlaceBook book, out string error)
        {
            book = null;
            error = "";
            try
            {
                // For example, a 63-byte blob fails here. A 64-byte blob holds only a header and a
                // digest, so its count must be 0 to pass later checks.
                if (blob == null || blob.Length < HeaderBytes + DigestBytes ||
                    blob.Length > MaximumBytes) throw new InvalidDataException("Invalid place journal size");
                int payloadLength = blob.Length - DigestBytes;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] calculated = sha.ComputeHash(blob, 0, payloadLength);
                    int mismatch = 0;
                    // The XOR of each byte pair is OR-ed into one value across all 32 bytes
                    // instead of stopping at the first difference. Any nonzero result means the
                    // stored digest does not match.
                    for (int i = 0; i < DigestBytes; i++) mismatch |= calculated[i] ^ blob[payloadLength + i];
                    if (mismatch != 0) throw new InvalidDataException("Place journal checksum mismatch");
                }
                // The reader covers only the payload, so digest bytes are never parsed as record
                // data. Reading past the end throws EndOfStreamException, which is an IOException
                // and is caught below.
                using (MemoryStream memory = new MemoryStream(blob, 0, payloadLength, false))
                using (BinaryReader reader = new BinaryReader(memory, Encoding.ASCII))
                {
                    if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Not a place journal");
                    int schema = reader.ReadInt32();
                    if (schema != Schema) throw new InvalidDataException("Unknown place journal schema " + schema);
                    long worldId = reader.ReadInt64();
                    int next = reader.ReadInt32();
                    long evicted = reader.ReadInt64();
                    int count = reader.ReadInt32();
                    // The world id is compared only after the header is read in full, so a journal
                    // from another world is refused before any record is parsed.
                    if (worldId != worldUid) throw new InvalidDataException("Place journal belongs to a different world");
                    // Example: a 156-byte payload leaves 124 bytes after the header, room for at
                    // most two 62-byte records, so a count of 3 fails here instead of midway
                    // through the loop. The long cast keeps the product from overflowing.
                    if (count < 0 || count > ObservedPlaceRules.MaximumPlaces || (long)count * MinimumRecordBytes > payloadLength - HeaderBytes) throw new InvalidDataException("Invalid place count");
                    List<ObservedPlace> places = new List<ObservedPlace>(count);
                    for (int i = 0; i < count; i++)
                    {
                        // Enum fields are cast straight from raw bytes, and this method does no
                        // range check on them.
                        ObservedPlace place = new ObservedPlace
                        {
                            Id = reader.ReadInt32(),
                            Kind = (ObservedPlaceKind)reader.ReadByte(),
                            Source = (ObservedPlaceSource)reader.ReadByte(),
                            Persistence = (ObservedPlacePersistence)reader.ReadByte(),
                            Condition = (ObservedPlaceCondition)reader.ReadByte(),
                            Confidence = reader.ReadByte(),
                            Quantity = reader.ReadUInt16(),
                            Observations = reader.ReadUInt16(),
                            X = reader.ReadSingle(),
                            Y = reader.ReadSingle(),
                            Z = reader.ReadSingle(),
                            FirstObservedTicks = reader.ReadInt64(),
                            LastObservedTicks = reader.ReadInt64(),
                            SharedTicks = reader.ReadInt64(),
                            ObjectUser = reader.ReadInt64(),
                            ObjectId = reader.ReadUInt32()
                        };
                        int detailLength = reader.ReadByte();
                        if (detailLength > ObservedPlaceRules.MaximumDetail) throw new InvalidDataException("Invalid place detail length");
                        // ReadBytes returns fewer bytes than asked when the payload ends early, so
                        // the length is compared on the next line.
                        byte[] detail = reader.ReadBytes(detailLength);
                        if (detail.Length != detailLength) throw new InvalidDataException("Truncated place detail");
                        place.Detail = Encoding.ASCII.GetString(detail);
                        places.Add(place);
                    }
                    // Every payload byte must belong to a record. Bytes left after the last record
                    // mean the count and the data disagree.
                    if (memory.Position != payloadLength) throw new InvalidDataException("Unexpected trailing place journal bytes");
                    // TryRestore performs the final check on the decoded values. If it fails, its
                    // reason is kept in error and no book is returned.
                    if (!ObservedPlaceBook.TryRestore(worldId, next, evicted, places, out book, out error))
                    {
                        book = null;
                        return false;
                    }
                    return true;
                }
            }
            catch (ArgumentException exception)
            {
                book = null;
                error = exception.Message;
                return false;
            }
            catch (InvalidDataException exception)
            {
                book = null;
                error = exception.Message;
                return false;
            }
            catch (IOException exception)
            {
                // A record cut short mid-field ends up here as EndOfStreamException.
                book = null;
                error = exception.Message;
                return false;
            }
            catch (OverflowException exception)
            {
                book = null;
                error = exception.Message;
                return false;
            }
        }
    }
}
