/*
 * Serializes source memory to a byte array and reads it back under strict checks. Encode writes a
 * fixed header, one fixed-size record per source and one per probe, then appends a SHA-256 digest
 * of everything before it. TryDecode checks size, digest, magic, schema, world id and record
 * counts before reading a single record. It then hands the lists to
 * ResourceSourceMemory.TryRestore, which can still refuse them. Decoding failures of the listed
 * exception types come back as false with the exception message rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Versioned binary payload for the durable source-memory mod-data value.
    /// Every numeric field is little-endian and explicit; no platform object
    /// layout, reflection or BCL BinaryFormatter data is serialized.
    /// </summary>
    public static class ResourceSourceCodec
    {
        /// <summary>
        /// Written right after the magic. TryDecode rejects any payload whose schema value differs
        /// from this one.
        /// </summary>
        public const int Schema = 1;
        /// <summary>
        /// Applies to the whole payload, digest included, on both the encode and decode side.
        /// </summary>
        public const int MaximumBytes = 64 * 1024;

        /// <summary>Encoded size of one source record.</summary>
        public const int RecordBytes = 97;

        /// <summary>Encoded size of one probe record.</summary>
        public const int ProbeBytes = 25;

        private const uint Magic = 0x4D53434Cu; // LCSM
        /// <summary>
        /// Magic, schema, world uid, next id, evicted total, source count and probe count, in the
        /// order Encode writes them: 36 bytes.
        /// </summary>
        private const int HeaderBytes = 4 + 4 + 8 + 4 + 8 + 4 + 4;
        /// <summary>
        /// SHA-256 output length. The digest always occupies the last 32 bytes of the payload.
        /// </summary>
        private const int DigestBytes = 32;

        public static byte[] Encode(ResourceSourceMemory memory)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            // These are the same caps TryDecode enforces (192 sources, 32 probes), so Encode never
            // writes counts the decoder would refuse.
            if (memory.Count > 192 || memory.Probes.Count > 32)
                throw new ArgumentException("Too many records");

            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                writer.Write(Magic);
                writer.Write(Schema);
                writer.Write(memory.WorldUid);
                writer.Write(memory.NextId);
                writer.Write(memory.EvictedTotal);
                // Both counts precede the records so the decoder can check the total body length
                // before reading any record.
                writer.Write(memory.Count);
                writer.Write(memory.Probes.Count);
                foreach (ResourceSource source in memory.Sources)
                {
                    // One invalid source aborts the whole encode with ArgumentException; no
                    // partial payload is returned.
                    if (!source.Valid) throw new ArgumentException("Invalid source record " + source.Id.ToString());
                    writer.Write(source.Id);
                    // Each source record is 97 bytes: 4 for the id, one byte for each of these
                    // four enums, then the following fields at their written widths. TryDecode
                    // reads them back in exactly this order and width, so both sides must change
                    // together.
                    writer.Write((byte)source.Resource);
                    writer.Write((byte)source.Knowledge);
                    writer.Write((byte)source.State);
                    writer.Write((byte)source.Reach);
                    writer.Write(source.Confidence);
                    writer.Write(source.Biome);
                    writer.Write((ushort)source.Quantity);
                    writer.Write((ushort)source.Observations);
                    writer.Write(source.X);
                    writer.Write(source.Y);
                    writer.Write(source.Z);
                    writer.Write((sbyte)source.RequiredToolTier);
                    writer.Write((byte)source.EmptyAttempts);
                    writer.Write((ushort)source.DepletionMarks);
                    writer.Write((ushort)source.Yields);
                    writer.Write((byte)source.ReachFailures);
                    writer.Write((byte)source.HarmCount);
                    writer.Write((ushort)source.MaxHarmTenths);
                    writer.Write(source.FirstSeenTicks);
                    writer.Write(source.LastSeenTicks);
                    writer.Write(source.LastDepletionTicks);
                    writer.Write(source.LastYieldTicks);
                    writer.Write(source.LastReachTicks);
                    writer.Write(source.LastHarmTicks);
                    writer.Write(source.ObjectUser);
                    writer.Write(source.ObjectId);
                }
                foreach (SourceProbe probe in memory.Probes)
                {
                    if (!probe.Valid) throw new ArgumentException("Invalid probe record");
                    // A probe record is 25 bytes: three single bytes, a 2-byte count, three 4-byte
                    // floats and an 8-byte tick value.
                    writer.Write((byte)probe.Resource);
                    writer.Write((byte)probe.Origin);
                    writer.Write(probe.Coverage);
                    writer.Write((ushort)probe.Found);
                    writer.Write(probe.X);
                    writer.Write(probe.Z);
                    writer.Write(probe.Radius);
                    writer.Write(probe.Ticks);
                }
                body = stream.ToArray();
            }

            // Payload is the body followed by its digest. For example, 10 sources and 2 probes
            // give a body of 36 + 970 + 50 = 1056 bytes and a payload of 1088.
            byte[] payload = new byte[checked(body.Length + DigestBytes)];
            Buffer.BlockCopy(body, 0, payload, 0, body.Length);
            using (SHA256 sha = SHA256.Create())
                Buffer.BlockCopy(sha.ComputeHash(body), 0, payload, body.Length, DigestBytes);
            // Throws instead of returning a payload that TryDecode would refuse for its size.
            if (payload.Length > MaximumBytes)
                throw new InvalidOperationException("Source memory exceeds its persistence bound; existing saved data retained");
            return payload;
        }

        public static bool TryDecode(byte[] blob, long worldUid, out ResourceSourceMemory memory, out string error)
        {
            memory = null;
            error = "";
            try
            {
                // The smallest acceptable blob is a header with no records plus the digest: 36 +
                // 32 = 68 bytes.
                if (blob == null || blob.Length < HeaderBytes + DigestBytes || blob.Length > MaximumBytes)
                    throw new InvalidDataException("Invalid source memory size");
                byte[] expected;
                int body = blob.Length - DigestBytes;
                // The digest is recomputed over the body only and compared with the stored copy in
                // the final 32 bytes.
                using (SHA256 sha = SHA256.Create()) expected = sha.ComputeHash(blob, 0, body);
                // Constant-time comparison.
                int diff = 0;
                // Every byte is compared even after a difference is seen, so the loop's duration
                // does not depend on where the first mismatch lies.
                for (int i = 0; i < DigestBytes; i++) diff |= expected[i] ^ blob[body + i];
                if (diff != 0) throw new InvalidDataException("Source memory checksum mismatch");

                // The stream is a read-only view of the body alone, so digest bytes can never be
                // parsed as record data.
                using (MemoryStream stream = new MemoryStream(blob, 0, body, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Not a source memory");
                    int schema = reader.ReadInt32();
                    if (schema != Schema)
                        throw new InvalidDataException("Unknown source memory schema " + schema.ToString());
                    long uid = reader.ReadInt64();
                    int nextId = reader.ReadInt32();
                    // Stored from EvictedTotal and passed to TryRestore unchanged.
                    long obsolete = reader.ReadInt64();
                    int count = reader.ReadInt32();
                    int probeCount = reader.ReadInt32();
                    // A blob from another world is refused even when its digest is valid.
                    if (uid != worldUid)
                        throw new InvalidDataException("Source memory belongs to a different world");
                    // A corrupt count must be rejected before any record is read.
                    if (count < 0 || count > 192
                        || probeCount < 0 || probeCount > 32
                        || (long)count * RecordBytes + (long)probeCount * ProbeBytes != body - HeaderBytes)
                        throw new InvalidDataException("Invalid source memory count");
                    // The length check uses long arithmetic so huge counts cannot wrap. With 2
                    // sources and 1 probe, the body must be 36 + 194 + 25 = 255 bytes, making a
                    // 287-byte blob.
                    List<ResourceSource> sources = new List<ResourceSource>(count);
                    for (int i = 0; i < count; i++)
                    {
                        ResourceSource source = new ResourceSource();
                        source.Id = reader.ReadInt32();
                        source.Resource = (SourceResource)reader.ReadByte();
                        source.Knowledge = (SourceKnowledge)reader.ReadByte();
                        source.State = (SourceState)reader.ReadByte();
                        source.Reach = (SourceReach)reader.ReadByte();
                        source.Confidence = reader.ReadByte();
                        source.Biome = reader.ReadUInt16();
                        source.Quantity = reader.ReadUInt16();
                        source.Observations = reader.ReadUInt16();
                        source.X = reader.ReadSingle();
                        source.Y = reader.ReadSingle();
                        source.Z = reader.ReadSingle();
                        source.RequiredToolTier = reader.ReadSByte();
                        source.EmptyAttempts = reader.ReadByte();
                        source.DepletionMarks = reader.ReadUInt16();
                        source.Yields = reader.ReadUInt16();
                        source.ReachFailures = reader.ReadByte();
                        source.HarmCount = reader.ReadByte();
                        source.MaxHarmTenths = reader.ReadUInt16();
                        source.FirstSeenTicks = reader.ReadInt64();
                        source.LastSeenTicks = reader.ReadInt64();
                        source.LastDepletionTicks = reader.ReadInt64();
                        source.LastYieldTicks = reader.ReadInt64();
                        source.LastReachTicks = reader.ReadInt64();
                        source.LastHarmTicks = reader.ReadInt64();
                        source.ObjectUser = reader.ReadInt64();
                        source.ObjectId = reader.ReadUInt32();
                        sources.Add(source);
                    }
                    List<SourceProbe> probes = new List<SourceProbe>(probeCount);
                    for (int i = 0; i < probeCount; i++)
                        probes.Add(new SourceProbe
                        {
                            Resource = (SourceResource)reader.ReadByte(),
                            Origin = (SourceProbeOrigin)reader.ReadByte(),
                            Coverage = reader.ReadByte(),
                            Found = reader.ReadUInt16(),
                            X = reader.ReadSingle(),
                            Z = reader.ReadSingle(),
                            Radius = reader.ReadSingle(),
                            Ticks = reader.ReadInt64()
                        });
                    // Confirms that reading stopped exactly at the end of the body.
                    if (stream.Position != body)
                        throw new InvalidDataException("Unexpected trailing source memory bytes");
                    // TryRestore can still reject the decoded lists. Its error text is passed out
                    // and memory is reset to null.
                    if (!ResourceSourceMemory.TryRestore(uid, nextId, obsolete, sources, probes, out memory, out error))
                    {
                        memory = null;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException || ex is IOException ||
                                       ex is OverflowException || ex is DecoderFallbackException)
            {
                // Only the exception types in this filter become a false result; any other
                // exception propagates to the caller.
                memory = null;
                error = ex.Message;
                return false;
            }
        }
    }
}
