/*
 * Encodes a SmeltChainRecord to bytes and decodes it again. Encode validates the record, then
 * writes the magic, schema 1 and every field in a fixed order with BinaryWriter, which gives
 * length-prefixed UTF-8 strings. It refuses records that would pass 2048 bytes and appends a
 * SHA-256 hash of the payload. TryDecode checks size and hash, reads the fields back in the same
 * order with caps on each string, requires every byte used and the expected world, NPC and
 * commander, then validates again. The field order in Encode and TryDecode must stay identical.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The persisted record of a smelt chain. The magic, the schema, a SHA-256
    /// checksum and the world/identity/commander fields are all verified before a
    /// record is accepted; a damaged, foreign or oversized record is refused rather
    /// than half-read.</summary>
    public static class SmeltChainCodec
    {
        public const string Key = "lc_smeltchain_v1";
        /// <summary>
        /// Written as the first Int32; decoding refuses a record with any other value here.
        /// </summary>
        public const int Magic = 1129141075;
        /// <summary>
        /// The limit includes the 32-byte hash.
        /// </summary>
        public const int MaximumBytes = 2048;

        public static byte[] Encode(SmeltChainRecord record)
        {
            Validate(record);
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed, and disposing
                // flushes the fields into it.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    // Schema number; TryDecode accepts only 1, so any change to the layout needs a
                    // new value on both sides.
                    writer.Write(1);
                    writer.Write(record.Id);
                    writer.Write(record.NpcId);
                    writer.Write(record.World);
                    writer.Write(record.Commander);
                    writer.Write(record.CreatedUtcTicks);
                    writer.Write(record.Output);
                    writer.Write(record.Ore);
                    writer.Write(record.Machine);
                    writer.Write(record.Fuel);
                    writer.Write(record.Kiln);
                    writer.Write(record.JobRef);
                    writer.Write(record.JobMachine);
                    writer.Write(record.JobOre);
                    writer.Write(record.Reason);
                    writer.Write(record.PhaseId);
                    // Stage is stored as a single byte, and Validate refuses undefined values on
                    // both sides.
                    writer.Write((byte)record.Stage);
                    writer.Write(record.Wanted);
                    writer.Write(record.BaseDone);
                    writer.Write(record.Done);
                    writer.Write(record.Jobs);
                    writer.Write(record.Restarts);
                    writer.Write(record.NoProgress);
                    writer.Write(record.KilnJobs);
                    writer.Write(record.JobCredited);
                    writer.Write(record.JobIsFuel);
                    writer.Write(record.Generation);
                }
                // The 32 added bytes leave room for the hash, so the final blob never passes
                // MaximumBytes.
                if (stream.Length + 32 > MaximumBytes)
                {
                    throw new InvalidDataException("Smelt chain record size exceeded");
                }
                var payload = stream.ToArray();
                // The stream is positioned at its end, so the hash of the payload is appended
                // after it.
                using (var sha = SHA256.Create()) { stream.Write(sha.ComputeHash(payload), 0, 32); }
                return stream.ToArray();
            }
        }

        public static bool TryDecode(byte[] blob, long world, string npcId, long commander,
            out SmeltChainRecord record, out string error)
        {
            record = null;
            error = "";
            try
            {
                // Anything shorter than 64 bytes leaves under 32 bytes of payload in front of the
                // hash and is refused.
                if (blob == null || blob.Length < 64 || blob.Length > MaximumBytes)
                {
                    throw new InvalidDataException("Invalid smelt chain record size");
                }
                using (var sha = SHA256.Create())
                {
                    var payload = sha.ComputeHash(blob, 0, blob.Length - 32);
                    int difference = 0;
                    // All 32 bytes are compared before deciding, with no early exit at the first
                    // mismatch.
                    for (int i = 0; i < 32; i++) { difference |= payload[i] ^ blob[blob.Length - 32 + i]; }
                    if (difference != 0)
                    {
                        throw new InvalidDataException("Smelt chain checksum mismatch");
                    }
                }
                // The stream excludes the hash, so its Length is the payload length checked later.
                using (var stream = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (var reader = new BinaryReader(stream))
                {
                    // Short-circuiting reads the schema only when the magic matches.
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != 1)
                    {
                        throw new InvalidDataException("Unknown smelt chain schema");
                    }
                    // The initializer runs in written order, matching Encode; the caps given to
                    // Read match the limits in Validate.
                    var decoded = new SmeltChainRecord
                    {
                        Id = Read(reader, 32), NpcId = Read(reader, 32),
                        World = reader.ReadInt64(), Commander = reader.ReadInt64(),
                        CreatedUtcTicks = reader.ReadInt64(),
                        Output = Read(reader, 96), Ore = Read(reader, 96),
                        Machine = Read(reader, 96), Fuel = Read(reader, 96), Kiln = Read(reader, 96),
                        JobRef = Read(reader, 64), JobMachine = Read(reader, 96),
                        JobOre = Read(reader, 96), Reason = Read(reader, 160),
                        PhaseId = Read(reader, 64),
                        Stage = (SmeltChainStage)reader.ReadByte(),
                        Wanted = reader.ReadInt32(), BaseDone = reader.ReadInt32(),
                        Done = reader.ReadInt32(), Jobs = reader.ReadInt32(),
                        Restarts = reader.ReadInt32(), NoProgress = reader.ReadInt32(),
                        KilnJobs = reader.ReadInt32(), JobCredited = reader.ReadInt32(),
                        JobIsFuel = reader.ReadBoolean(), Generation = reader.ReadInt32()
                    };
                    // Leftover bytes are refused, as is a record from another world, NPC or
                    // commander.
                    if (stream.Position != stream.Length || decoded.World != world
                        || decoded.NpcId != npcId || decoded.Commander != commander)
                    {
                        throw new InvalidDataException("Smelt chain identity/world or payload mismatch");
                    }
                    // Runs again so ranges, the stage and the credit rule hold for decoded data
                    // too.
                    Validate(decoded);
                    record = decoded;
                    return true;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException
                || exception is IOException || exception is ArgumentException
                || exception is OverflowException || exception is EndOfStreamException)
            {
                // Only the listed exception types turn into false with their message; any other
                // type is not caught here.
                error = exception.Message;
                return false;
            }
        }

        private static string Read(BinaryReader reader, int maximum)
        {
            // ReadString reads the length-prefixed UTF-8 form written by BinaryWriter; the cap
            // counts characters.
            var value = reader.ReadString();
            if (value.Length > maximum) { throw new InvalidDataException("Oversized smelt chain string"); }
            return value;
        }

        public static void Validate(SmeltChainRecord r)
        {
            // Every violation throws InvalidDataException, which TryDecode turns into false.
            if (r == null) { throw new InvalidDataException("Missing smelt chain record"); }
            if (!StationJournal.ValidId(r.Id) || !StationJournal.ValidId(r.NpcId)
                || r.World == 0 || r.Commander == 0 || r.CreatedUtcTicks < 0
                || r.CreatedUtcTicks > DateTime.MaxValue.Ticks
                || r.Output.Length == 0 || r.Output.Length > 96
                || r.Ore.Length > 96 || r.Machine.Length > 96
                || r.Fuel.Length > 96 || r.Kiln.Length > 96
                || r.JobMachine.Length > 96 || r.JobOre.Length > 96
                || r.JobRef.Length > 64 || r.Reason.Length > 160
                || r.PhaseId.Length > 64
                || !Enum.IsDefined(typeof(SmeltChainStage), r.Stage)
                || r.Wanted < 1 || r.Wanted > 1600
                || r.BaseDone < 0 || r.BaseDone > 100000
                || r.Done < 0 || r.Done > 100000
                || r.Jobs < 0 || r.Jobs > 48
                || r.Restarts < 0 || r.Restarts > 1000
                || r.NoProgress < 0 || r.NoProgress > 100
                || r.KilnJobs < 0 || r.KilnJobs > 48
                || r.JobCredited < 0 || r.JobCredited > 100000
                || r.Generation < 0)
            {
                throw new InvalidDataException("Invalid smelt chain record bounds");
            }
            // While fueling or smelting, credit needs a job reference.
            if (r.Stage == SmeltChainStage.Fueling || r.Stage == SmeltChainStage.Smelting)
            {
                // E.g. a Smelting record with an empty JobRef and JobCredited 5 is refused, while
                // JobCredited 0 passes.
                if (r.JobRef.Length == 0 && r.JobCredited != 0)
                {
                    throw new InvalidDataException("Credit without a job");
                }
            }
        }
    }
}
