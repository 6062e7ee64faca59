/*
 * Turns a SoulRecord into bytes and back: a binary payload written field by field, followed by a
 * SHA-256 digest of that payload. Encode validates the record, writes the header and fields in a
 * fixed order, appends the digest and refuses results over the size cap. TryDecode checks the
 * length and the digest before parsing, then reads in the same order. While parsing it bounds
 * every string and count, checks each entry's key and kind against SoulSchema, and finally
 * validates the result. The identity overload also ties the decoded record to one world and
 * commander, and any payload with a Schema other than the current one is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public static class SoulCodec
    {
        /// <summary>
        /// Magic and Schema open every payload, and TryDecode refuses a payload whose first two
        /// ints differ from these.
        /// </summary>
        public const int Magic = 1330856780;
        public const int Schema = 1;
        /// <summary>
        /// This is the SHA-256 output size, and the digest fills the last DigestBytes bytes of
        /// every encoded soul.
        /// </summary>
        private const int DigestBytes = 32;

        public static byte[] Encode(SoulRecord soul)
        {
            if (soul == null)
            {
                throw new ArgumentNullException("soul");
            }
            string why;
            // An invalid record fails here with its reason before anything is written, and
            // SoulKeeper.Save turns this exception into a Rejected status.
            if (!soul.Validate(out why))
            {
                throw new InvalidDataException("Invalid soul: " + why);
            }

            byte[] payload;
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen is true, so disposing the writer flushes it without closing memory,
                // and payload is taken only after that dispose.
                using (BinaryWriter writer = new BinaryWriter(memory, Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(Schema);
                    // Each string is written with BinaryWriter's length prefix followed by UTF-8
                    // bytes, and TryDecode reads every field back with the matching Read call in
                    // this same order.
                    writer.Write(soul.WorldUid);
                    writer.Write(soul.Commander);
                    writer.Write(soul.NpcId);
                    writer.Write(soul.Name);
                    writer.Write(soul.Revision);
                    writer.Write(soul.UtcTicks);
                    writer.Write(soul.WorldSeconds);
                    writer.Write(soul.Final);
                    writer.Write(soul.IncidentId);
                    writer.Write(soul.LastX);
                    writer.Write(soul.LastY);
                    writer.Write(soul.LastZ);
                    writer.Write(soul.Hair);
                    writer.Write(soul.Beard);
                    // Counts take one byte each, and the decoder accepts at most 16 outfit items
                    // and 48 entries.
                    writer.Write((byte)soul.Outfit.Count);
                    foreach (string item in soul.Outfit)
                    {
                        writer.Write(item);
                    }
                    writer.Write(soul.GoalMode);
                    writer.Write(soul.GoalLabel);
                    writer.Write(soul.CampaignOpen);
                    writer.Write(soul.SkippedBlobs);
                    writer.Write((byte)soul.Entries.Count);
                    foreach (SoulEntry entry in soul.Entries)
                    {
                        writer.Write(entry.Key);
                        // Kind is written as one byte ahead of the value so the reader knows which
                        // layout follows. Int stores Number cut to 32 bits, Bool stores whether
                        // Number is nonzero, and Float uses only X.
                        writer.Write((byte)entry.Kind);
                        switch (entry.Kind)
                        {
                            case SoulEntryKind.Int:
                                writer.Write((int)entry.Number);
                                break;
                            case SoulEntryKind.Long:
                                writer.Write(entry.Number);
                                break;
                            case SoulEntryKind.Bool:
                                writer.Write(entry.Number != 0);
                                break;
                            case SoulEntryKind.Float:
                                writer.Write(entry.X);
                                break;
                            case SoulEntryKind.Vec3:
                                writer.Write(entry.X);
                                writer.Write(entry.Y);
                                writer.Write(entry.Z);
                                break;
                            case SoulEntryKind.Text:
                                writer.Write(entry.Text);
                                break;
                            // Any other kind is written as a blob: an int length, then the raw
                            // bytes.
                            default:
                                writer.Write(entry.Bytes.Length);
                                writer.Write(entry.Bytes);
                                break;
                        }
                    }
                }
                payload = memory.ToArray();
            }

            // The digest covers the whole payload, Magic and Schema included, so changing any
            // payload byte fails the checksum on decode. For example, a 200-byte payload gives a
            // 232-byte result.
            using (SHA256 hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(payload);
                byte[] result = new byte[payload.Length + DigestBytes];
                Buffer.BlockCopy(payload, 0, result, 0, payload.Length);
                Buffer.BlockCopy(digest, 0, result, payload.Length, DigestBytes);
                // The cap counts the digest too, and TryDecode refuses inputs above the same
                // bound.
                if (result.Length > 393216)
                {
                    throw new InvalidDataException("Soul exceeds the packet limit");
                }
                return result;
            }
        }

        /// <summary>
        /// Returns false with a short reason: absent, length, checksum, magic, schema with its
        /// number, outfit, entries, key or kind or blob with the key, trailing, invalid with
        /// Validate's reason, or malformed for read errors. soul stays null on every failure.
        /// </summary>
        public static bool TryDecode(byte[] bytes, out SoulRecord soul, out string reason)
        {
            soul = null;
            reason = "";
            if (bytes == null)
            {
                reason = "absent";
                return false;
            }
            // The shortest input accepted is two ints plus the digest, 40 bytes, which is just
            // enough to hold Magic and Schema.
            if (bytes.Length < 8 + DigestBytes || bytes.Length > 393216)
            {
                reason = "length";
                return false;
            }
            try
            {
                int payloadLength = bytes.Length - DigestBytes;
                using (SHA256 hash = SHA256.Create())
                {
                    // The digest is checked before any parsing, so corrupted bytes are reported as
                    // checksum rather than as a parse failure. The hash of the first payloadLength
                    // bytes is compared with the trailing DigestBytes.
                    if (!hash.ComputeHash(bytes, 0, payloadLength).SequenceEqual(bytes.Skip(payloadLength)))
                    {
                        reason = "checksum";
                        return false;
                    }
                }
                // The stream is bounded to payloadLength, so reads never reach into the digest,
                // and reading past its end throws EndOfStreamException, which is caught below as
                // malformed.
                using (MemoryStream source = new MemoryStream(bytes, 0, payloadLength, false))
                using (BinaryReader reader = new BinaryReader(source, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != Magic)
                    {
                        reason = "magic";
                        return false;
                    }
                    int schema = reader.ReadInt32();
                    if (schema != Schema)
                    {
                        reason = "schema " + schema;
                        return false;
                    }
                    // Initializer members run in the order written, which mirrors Encode. Each
                    // Text call caps the string at the given number of characters.
                    SoulRecord result = new SoulRecord
                    {
                        WorldUid = reader.ReadInt64(),
                        Commander = reader.ReadInt64(),
                        NpcId = Text(reader, 32),
                        Name = Text(reader, 48),
                        Revision = reader.ReadInt32(),
                        UtcTicks = reader.ReadInt64(),
                        WorldSeconds = reader.ReadDouble(),
                        Final = reader.ReadBoolean(),
                        IncidentId = Text(reader, 32),
                        LastX = reader.ReadSingle(),
                        LastY = reader.ReadSingle(),
                        LastZ = reader.ReadSingle(),
                        Hair = Text(reader, 24),
                        Beard = Text(reader, 24)
                    };
                    // A count over its limit stops decoding before any element is read.
                    int outfitCount = reader.ReadByte();
                    if (outfitCount > 16)
                    {
                        reason = "outfit";
                        return false;
                    }
                    for (int index = 0; index < outfitCount; index++)
                    {
                        result.Outfit.Add(Text(reader, 64));
                    }
                    result.GoalMode = reader.ReadInt32();
                    result.GoalLabel = Text(reader, 80);
                    result.CampaignOpen = reader.ReadBoolean();
                    result.SkippedBlobs = reader.ReadInt32();
                    int count = reader.ReadByte();
                    if (count > 48)
                    {
                        reason = "entries";
                        return false;
                    }
                    for (int index = 0; index < count; index++)
                    {
                        string key = Text(reader, 40);
                        SoulKeyInfo info;
                        // Keys unknown to SoulSchema are refused, and the stored kind must equal
                        // the schema's kind for that key, so a value is only ever read with its
                        // schema's layout.
                        if (!SoulSchema.TryGet(key, out info))
                        {
                            reason = "key " + key;
                            return false;
                        }
                        SoulEntryKind kind = (SoulEntryKind)reader.ReadByte();
                        if (kind != info.Kind)
                        {
                            reason = "kind " + key;
                            return false;
                        }
                        SoulEntry entry = new SoulEntry { Key = key, Kind = kind };
                        switch (kind)
                        {
                            case SoulEntryKind.Int:
                                entry.Number = reader.ReadInt32();
                                break;
                            case SoulEntryKind.Long:
                                entry.Number = reader.ReadInt64();
                                break;
                            case SoulEntryKind.Bool:
                                entry.Number = reader.ReadBoolean() ? 1L : 0L;
                                break;
                            case SoulEntryKind.Float:
                                entry.X = reader.ReadSingle();
                                break;
                            case SoulEntryKind.Vec3:
                                entry.X = reader.ReadSingle();
                                entry.Y = reader.ReadSingle();
                                entry.Z = reader.ReadSingle();
                                break;
                            case SoulEntryKind.Text:
                                // For Text entries, the key's MaxSize is the character limit.
                                entry.Text = Text(reader, info.MaxSize);
                                break;
                            default:
                                int length = reader.ReadInt32();
                                // The blob length is checked against the key's MaxSize and against
                                // the bytes left before the digest, before anything is allocated.
                                // For example, with 10 bytes remaining a length of 11 is refused.
                                if (length < 0 || length > info.MaxSize || length > payloadLength - source.Position)
                                {
                                    reason = "blob " + key;
                                    return false;
                                }
                                entry.Bytes = reader.ReadBytes(length);
                                // ReadBytes returns a shorter array at end of stream instead of
                                // throwing, which is why the count is checked again.
                                if (entry.Bytes.Length != length)
                                {
                                    reason = "blob " + key;
                                    return false;
                                }
                                break;
                        }
                        result.Entries.Add(entry);
                    }
                    // Every payload byte must be used, so extra data between the last entry and
                    // the digest is refused as trailing.
                    if (source.Position != payloadLength)
                    {
                        reason = "trailing";
                        return false;
                    }
                    string valid;
                    // Validate runs only after structural decoding succeeds, and soul is assigned
                    // only when it passes.
                    if (!result.Validate(out valid))
                    {
                        reason = "invalid " + valid;
                        return false;
                    }
                    soul = result;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException || ex is FormatException || ex is InvalidDataException)
            {
                // This catch takes only the exception types listed in the filter, such as running
                // past the payload or an over-long string from Text. Any other exception type
                // propagates to the caller.
                reason = "malformed";
                return false;
            }
        }

        /// <summary>
        /// A world or commander of zero never matches, so an unset identity refuses every record.
        /// On a mismatch, soul is reset to null and the reason is identity.
        /// </summary>
        public static bool TryDecode(byte[] bytes, long world, long commander, out SoulRecord soul, out string reason)
        {
            if (!TryDecode(bytes, out soul, out reason))
            {
                return false;
            }
            if (world == 0L || commander == 0L || soul.WorldUid != world || soul.Commander != commander)
            {
                soul = null;
                reason = "identity";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The limit counts UTF-16 characters of the decoded string, not bytes, and going over it
        /// throws InvalidDataException, which TryDecode reports as malformed.
        /// </summary>
        private static string Text(BinaryReader reader, int maximum)
        {
            string result = reader.ReadString();
            if (result.Length > maximum)
            {
                throw new InvalidDataException("text");
            }
            return result;
        }
    }
}
