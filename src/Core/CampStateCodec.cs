/*
 * Converts a CampState to a checksummed byte record and back. Encode validates the state, writes
 * its fields in a fixed order with BinaryWriter and appends a SHA-256 digest of those bytes.
 * Decode checks the size and digest, then reads the same fields in the same order, so the two
 * methods must change together. A decoded state is returned only if it passes the state's own
 * validation and matches the caller's world, companion and commander. Known failures become a
 * CampStateLoad status and reason rather than exceptions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
public static class CampStateCodec
{
    public const string Key = "lc_camp_v1";
    public const string BackupKey = "lc_camp_backup_v1";
    public const int Magic = 0x504D4143;
    public const int Version = 1;
    public const int MaximumBytes = 512;
    public const int DigestBytes = 32;
    public const int MinimumBytes = 96;

    /// <summary>
    /// The layout is little-endian numbers, strings with BinaryWriter's length prefix, the avoid
    /// count as one byte, then 32 digest bytes. An invalid or oversized state throws instead of
    /// producing a record.
    /// </summary>
    public static byte[] Encode(CampState state)
    {
        if (state == null) throw new ArgumentNullException("state");
        string why;
        if (!state.IsStructurallyValid(out why)) throw new InvalidDataException("Invalid camp record: " + why);
        byte[] payload;
        using (var memory = new MemoryStream())
        {
            // leaveOpen keeps the stream usable after disposing the writer flushes it. The digest
            // is then appended at the end of the same stream.
            using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(state.World);
                writer.Write(state.Npc);
                writer.Write(state.Commander);
                writer.Write((byte)state.Stage);
                writer.Write((byte)state.Pause);
                writer.Write(state.Maintenance);
                writer.Write((byte)state.Wanted);
                writer.Write(state.AllowWalls);
                writer.Write(state.AnchorX);
                writer.Write(state.AnchorY);
                writer.Write(state.AnchorZ);
                writer.Write(state.PlaceId);
                writer.Write(state.PhasesDone);
                writer.Write(state.PhaseKind);
                writer.Write(state.GatherItem);
                writer.Write(state.GatherTarget);
                writer.Write(state.GatherPortions);
                writer.Write(state.GatherSeconds);
                writer.Write(state.StartedTicks);
                writer.Write(state.ProgressTicks);
                writer.Write(state.Blocks);
                writer.Write(state.Resites);
                writer.Write(state.RepairAttempts);
                writer.Write(state.RepairPlaceId);
                writer.Write(state.NextKeepTicks);
                writer.Write((byte)state.Avoid.Count);
                foreach (var danger in state.Avoid) { writer.Write(danger.X); writer.Write(danger.Z); writer.Write(danger.Radius); }
            }
            payload = memory.ToArray();
            // The limit includes the digest, so the payload may be at most 480 bytes, matching
            // Decode's 512-byte ceiling.
            if (payload.Length + DigestBytes > MaximumBytes) throw new InvalidDataException("Camp record too large");
            using (var sha = SHA256.Create()) { byte[] digest = sha.ComputeHash(payload); memory.Write(digest, 0, digest.Length); }
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Null input is Missing. A bad size, digest, magic, string length, count, trailing byte or
    /// value is Corrupt, and another version is Unsupported. A sound record for a different world,
    /// companion or commander is Foreign.
    /// </summary>
    public static CampStateLoad Decode(byte[] bytes, long world, string npc, long commander)
    {
        if (bytes == null) return new CampStateLoad(CampLoadStatus.Missing, null, "");
        if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) return Bad("size");
        try
        {
            int payloadLength = bytes.Length - DigestBytes;
            using (var sha = SHA256.Create())
            {
                byte[] expected = sha.ComputeHash(bytes, 0, payloadLength);
                int diff = 0;
                // Every digest byte is examined before deciding, so a difference at any position
                // is caught.
                for (int i = 0; i < DigestBytes; i++) diff |= expected[i] ^ bytes[payloadLength + i];
                if (diff != 0) return Bad("checksum");
            }
            using (var memory = new MemoryStream(bytes, 0, payloadLength, false))
            using (var reader = new BinaryReader(memory, Encoding.UTF8))
            {
                if (reader.ReadInt32() != Magic) return Bad("magic");
                int schema = reader.ReadInt32();
                // Reported with its number and not parsed further, since its layout may differ.
                if (schema != Version) return new CampStateLoad(CampLoadStatus.Unsupported, null, "schema " + schema);
                var state = new CampState { World = reader.ReadInt64(), Npc = reader.ReadString(), Commander = reader.ReadInt64() };
                // Each string length is checked as soon as it is read, before later fields are
                // parsed.
                if (state.Npc.Length > CampState.MaximumNpc) return Bad("npc");
                state.Stage = (CampStage)reader.ReadByte();
                state.Pause = (CampPause)reader.ReadByte();
                state.Maintenance = reader.ReadBoolean();
                state.Wanted = (CampParts)reader.ReadByte();
                state.AllowWalls = reader.ReadBoolean();
                state.AnchorX = reader.ReadSingle();
                state.AnchorY = reader.ReadSingle();
                state.AnchorZ = reader.ReadSingle();
                state.PlaceId = reader.ReadInt32();
                state.PhasesDone = reader.ReadInt32();
                state.PhaseKind = reader.ReadByte();
                state.GatherItem = reader.ReadString();
                if (state.GatherItem.Length > CampState.MaximumItem) return Bad("item");
                state.GatherTarget = reader.ReadInt32();
                state.GatherPortions = reader.ReadInt32();
                state.GatherSeconds = reader.ReadDouble();
                state.StartedTicks = reader.ReadInt64();
                state.ProgressTicks = reader.ReadInt64();
                state.Blocks = reader.ReadInt32();
                state.Resites = reader.ReadInt32();
                state.RepairAttempts = reader.ReadInt32();
                state.RepairPlaceId = reader.ReadInt32();
                state.NextKeepTicks = reader.ReadInt64();
                int count = reader.ReadByte();
                // A count above four is rejected before any entry is read.
                if (count > CampState.MaximumAvoid) return Bad("avoid");
                for (int i = 0; i < count; i++) state.Avoid.Add(new CampDanger(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                // Every payload byte must be consumed; extra bytes make the record Corrupt even
                // with a matching digest.
                if (memory.Position != payloadLength) return Bad("trailing data");
                string why;
                if (!state.IsStructurallyValid(out why)) return Bad("values: " + why);
                // Identity is compared only after integrity and validity, so a damaged record
                // reads as Corrupt rather than Foreign. npc is compared as an exact ordinal
                // string.
                if (state.World != world || state.Npc != npc || state.Commander != commander) return new CampStateLoad(CampLoadStatus.Foreign, null, "identity");
                return new CampStateLoad(CampLoadStatus.Ok, state, "");
            }
        }
        catch (Exception error)
        {
            // A payload cut short raises EndOfStreamException, an IOException, and is reported as
            // Corrupt under that type name. Exception types not listed propagate.
            if (error is IOException || error is ArgumentException || error is OverflowException || error is InvalidDataException || error is FormatException)
                return Bad(error.GetType().Name);
            throw;
        }
    }

    static CampStateLoad Bad(string reason) { return new CampStateLoad(CampLoadStatus.Corrupt, null, reason); }
    /// <summary>
    /// Byte-for-byte equality; false if either array is null, including when both are.
    /// </summary>
    public static bool Same(byte[] a, byte[] b) { return a != null && b != null && ((ReadOnlySpan<byte>)a).SequenceEqual(b); }
}
}
