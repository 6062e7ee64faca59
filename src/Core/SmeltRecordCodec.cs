/*
 * Serializes one smelting record to a size-limited binary blob and reads it back, rejecting
 * anything that does not match this exact layout. Encode validates the record, writes every field
 * in a fixed order, then appends a 32-bit FNV-1a hash of those bytes. Decode checks the size and
 * the hash first and parses in the same order. It then requires that no bytes are left over, that
 * the world and NPC match the caller's, and that Valid passes. TryLoad wraps Decode and turns
 * format errors into a message instead of an exception. Nothing in the stream names its fields, so
 * any change to the field order must be made in Encode and Decode together.
 */
using System;
using System.IO;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Versioned, canonical, bounded codec for the smelting record, world data key "lc_smelt_v1"; no upgrade from older schemas.</summary>
    public static class SmeltRecordCodec
    {
        /// <summary>
        /// Name of the record's data key. Decode does not look at this string; it checks only the
        /// Magic and Schema values embedded in the blob.
        /// </summary>
        public const string Key = "lc_smelt_v1";
        /// <summary>
        /// Upper bound in bytes for a whole encoded record, hash included. Encode throws past it,
        /// and Decode rejects a larger input before hashing anything.
        /// </summary>
        public const int MaximumBytes = 786432;
        /// <summary>
        /// Magic and Schema open every blob and must both match in Decode. Limit is the inclusive
        /// ceiling for each counter checked by Bad.
        /// </summary>
        private const int Magic = 0x4C43534D, Schema = 1, Limit = 1000000;
        /// <summary>
        /// A null buffer means there is no record: the method returns true with a null record and
        /// an empty error. Only the listed exception types become false plus their message; any
        /// other exception still reaches the caller.
        /// </summary>
        public static bool TryLoad(byte[]? bytes, long world, string npc, out SmeltRecord? record, out string error) { error = ""; record = null; if (bytes == null) return true; try { record = Decode(bytes, world, npc); return true; } catch (Exception exception) when (exception is InvalidDataException || exception is IOException || exception is EndOfStreamException || exception is ArgumentException || exception is OverflowException) { error = exception.Message; return false; } }
        /// <summary>
        /// Valid runs first, so a record that Decode would refuse is never written. The body is
        /// flushed and copied before the hash is appended to the same stream, so the result is the
        /// body followed by four hash bytes, and the size limit is checked on that final array.
        /// Each actor blob is written as an int length and then the raw bytes, which is what the
        /// two length checks in Decode read back.
        /// </summary>
        public static byte[] Encode(SmeltRecord record) { if (!Valid(record)) throw new InvalidDataException("Smelt record invalid"); byte[] body; using (var stream = new MemoryStream()) { using (var writer = new BinaryWriter(stream)) { writer.Write(Magic); writer.Write(Schema); writer.Write(record.World); writer.Write(record.Npc); writer.Write(record.Author); writer.Write(record.Command); writer.Write(record.Id); writer.Write((int)record.Phase); writer.Write((int)record.Reason); writer.Write(record.Note); writer.Write(record.SmelterUser); writer.Write(record.SmelterId); writer.Write(record.SmelterPrefab); writer.Write(record.X); writer.Write(record.Y); writer.Write(record.Z); writer.Write(record.Ore); writer.Write(record.Output); writer.Write(record.Fuel); writer.Write(record.Requested); writer.Write(record.Loaded); writer.Write(record.FuelLoaded); writer.Write(record.Received); writer.Write(record.Lost); writer.Write(record.Trips); writer.Write(record.Pickups); writer.Write(record.Attempts); writer.Write(record.FirstLoadSeconds); writer.Write(record.LastLoadSeconds); writer.Write(record.Pending != null); if (record.Pending != null) { var pending = record.Pending; writer.Write(pending.Operation); writer.Write((int)pending.Phase); writer.Write(pending.PlannedOre); writer.Write(pending.PlannedFuel); writer.Write(pending.QueuedBefore); writer.Write(pending.RefundOre); writer.Write(pending.RefundFuel); writer.Write(pending.FuelBefore); writer.Write(pending.NowSeconds); writer.Write(pending.ActorBefore.Length); writer.Write(pending.ActorBefore); writer.Write(pending.ActorAfter.Length); writer.Write(pending.ActorAfter); } writer.Flush(); body = stream.ToArray(); writer.Write(Hash(body)); writer.Flush(); var bytes = stream.ToArray(); if (bytes.Length > MaximumBytes) throw new InvalidDataException("Smelt record limit"); return bytes; } } }
        /// <summary>
        /// Checks run cheapest first: size, then the hash over everything except the last four
        /// bytes, then magic and schema, then the fields one by one. Each enum value must fit in a
        /// byte and be defined; the pending phase must be 0 to 2. Each actor blob may be at most
        /// 262144 bytes, and a short read raises EndOfStreamException. Leftover bytes, a world or
        /// NPC other than the caller's, or a Valid failure all throw InvalidDataException.
        /// </summary>
        public static SmeltRecord Decode(byte[] bytes, long world, string npc) { if (bytes.Length < 40 || bytes.Length > MaximumBytes) throw new InvalidDataException("Smelt size"); uint stored = BitConverter.ToUInt32(bytes, bytes.Length - 4); var body = new byte[bytes.Length - 4]; Array.Copy(bytes, body, body.Length); if (stored != Hash(body)) throw new InvalidDataException("Smelt checksum"); using (var stream = new MemoryStream(body)) using (var reader = new BinaryReader(stream)) { if (reader.ReadInt32() != Magic || reader.ReadInt32() != Schema) throw new InvalidDataException("Smelt schema"); var record = new SmeltRecord { World = reader.ReadInt64(), Npc = reader.ReadString(), Author = reader.ReadInt64(), Command = reader.ReadInt64(), Id = reader.ReadString() }; int phase = reader.ReadInt32(); int reason = reader.ReadInt32(); if (phase < 0 || phase > 255 || reason < 0 || reason > 255 || !Enum.IsDefined(typeof(SmeltPhase), (byte)phase) || !Enum.IsDefined(typeof(SmeltReason), (byte)reason)) throw new InvalidDataException("Smelt enums"); record.Phase = (SmeltPhase)(byte)phase; record.Reason = (SmeltReason)(byte)reason; record.Note = reader.ReadString(); record.SmelterUser = reader.ReadInt64(); record.SmelterId = reader.ReadUInt32(); record.SmelterPrefab = reader.ReadString(); record.X = reader.ReadSingle(); record.Y = reader.ReadSingle(); record.Z = reader.ReadSingle(); record.Ore = reader.ReadString(); record.Output = reader.ReadString(); record.Fuel = reader.ReadString(); record.Requested = reader.ReadInt32(); record.Loaded = reader.ReadInt32(); record.FuelLoaded = reader.ReadInt32(); record.Received = reader.ReadInt32(); record.Lost = reader.ReadInt32(); record.Trips = reader.ReadInt32(); record.Pickups = reader.ReadInt32(); record.Attempts = reader.ReadInt32(); record.FirstLoadSeconds = reader.ReadDouble(); record.LastLoadSeconds = reader.ReadDouble(); if (reader.ReadBoolean()) { var pending = new SmeltPending { Operation = reader.ReadString() }; int phase2 = reader.ReadInt32(); if (phase2 < 0 || phase2 > 2) throw new InvalidDataException("Smelt pending phase"); pending.Phase = (SmeltPendingPhase)(byte)phase2; pending.PlannedOre = reader.ReadInt32(); pending.PlannedFuel = reader.ReadInt32(); pending.QueuedBefore = reader.ReadInt32(); pending.RefundOre = reader.ReadInt32(); pending.RefundFuel = reader.ReadInt32(); pending.FuelBefore = reader.ReadSingle(); pending.NowSeconds = reader.ReadDouble(); int length = reader.ReadInt32(); if (length < 0 || length > 262144) throw new InvalidDataException("Smelt before size"); pending.ActorBefore = reader.ReadBytes(length); if (pending.ActorBefore.Length != length) throw new EndOfStreamException(); length = reader.ReadInt32(); if (length < 0 || length > 262144) throw new InvalidDataException("Smelt after size"); pending.ActorAfter = reader.ReadBytes(length); if (pending.ActorAfter.Length != length) throw new EndOfStreamException(); record.Pending = pending; } if (stream.Position != stream.Length) throw new InvalidDataException("Smelt trailing data"); if (record.World != world || record.Npc != npc) throw new InvalidDataException("Smelt identity"); if (!Valid(record)) throw new InvalidDataException("Smelt values"); return record; } }
        /// <summary>
        /// Rules: world, author, smelter user and smelter id are nonzero; NPC is 1 to 64 chars; Id
        /// is a 32-char GUID without hyphens; the note is at most 200 chars. Ore and output are 1
        /// to 128 chars; prefab and fuel are at most 128, and fuel may be empty. Coordinates are
        /// finite, times are finite and not negative, counters are 0 to 1000000, and Requested is 1
        /// to 40. Received plus Lost, summed as a long, may not exceed Loaded: Loaded 10, Received
        /// 7, Lost 3 passes, while Lost 4 fails. A pending step needs a 32-char operation,
        /// PlannedOre of at least 1, refunds within the plan, and both actor blobs non-empty.
        /// </summary>
        public static bool Valid(SmeltRecord record) { if (record.World == 0 || record.Npc.Length == 0 || record.Npc.Length > 64 || record.Author == 0 || record.Id.Length != 32 || !Guid.TryParseExact(record.Id, "N", out _) || record.Note.Length > 200) return false; if (!Enum.IsDefined(typeof(SmeltPhase), record.Phase) || !Enum.IsDefined(typeof(SmeltReason), record.Reason)) return false; if (record.SmelterPrefab.Length > 128 || record.Ore.Length == 0 || record.Ore.Length > 128 || record.Output.Length == 0 || record.Output.Length > 128 || record.Fuel.Length > 128) return false; if (!Finite(record.X) || !Finite(record.Y) || !Finite(record.Z) || double.IsNaN(record.FirstLoadSeconds) || double.IsNaN(record.LastLoadSeconds) || record.FirstLoadSeconds < 0 || record.LastLoadSeconds < 0 || double.IsInfinity(record.FirstLoadSeconds) || double.IsInfinity(record.LastLoadSeconds)) return false; if (Bad(record.Requested) || Bad(record.Loaded) || Bad(record.FuelLoaded) || Bad(record.Received) || Bad(record.Lost) || Bad(record.Trips) || Bad(record.Pickups) || Bad(record.Attempts)) return false; if (record.Requested < 1 || record.Requested > 40 || (long)record.Received + record.Lost > record.Loaded) return false; if (record.SmelterUser == 0 || record.SmelterId == 0) return false; var pending = record.Pending; if (pending != null) { if (pending.Operation.Length != 32 || Bad(pending.PlannedOre) || Bad(pending.PlannedFuel) || Bad(pending.QueuedBefore) || Bad(pending.RefundOre) || Bad(pending.RefundFuel) || pending.PlannedOre < 1 || pending.RefundOre > pending.PlannedOre || pending.RefundFuel > pending.PlannedFuel) return false; if (!Finite(pending.FuelBefore) || pending.FuelBefore < 0 || double.IsNaN(pending.NowSeconds) || double.IsInfinity(pending.NowSeconds) || pending.NowSeconds < 0 || pending.ActorBefore.Length == 0 || pending.ActorAfter.Length == 0) return false; } return true; }
        /// <summary>
        /// True when an int counter lies outside 0 to Limit inclusive.
        /// </summary>
        private static bool Bad(int value) { return value < 0 || value > Limit; }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// 32-bit FNV-1a: starts from the offset basis, XORs in each byte, then multiplies by the
        /// FNV prime, letting the product wrap in unchecked arithmetic.
        /// </summary>
        private static uint Hash(byte[] bytes) { uint hash = 2166136261u; foreach (byte value in bytes) hash = unchecked((hash ^ value) * 16777619u); return hash; }
    }
}
