/*
 * Converts a CookingRecord to a bounded binary blob ending in a SHA-256 hash, and parses such a
 * blob back. Encode refuses invalid records, writes a magic number, format byte 2, the fields in
 * fixed order, the receipts and an optional pending operation, then appends the hash of everything
 * before it. TryDecode checks size and hash first, reads format 1 or 2, and accepts the result
 * only if every byte was consumed, it belongs to the given world, commander and npc, and Valid
 * holds. Format 1 lacks the fuel, owner, nonce and order fields and the pending machine amounts,
 * and stores the receipt count in one byte.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CookingRecordCodec
    {
        public const string Key = "lc_cooking_v1";
        /// <summary>
        /// Written first and checked first on read, before any field is trusted.
        /// </summary>
        private const int Magic = 1279476555;
        private const int HashLength = 32;
        /// <summary>
        /// Upper bound on the whole blob, hash included.
        /// </summary>
        private const int MaximumLength = 131072;
        /// <summary>
        /// No byte order mark, and invalid byte sequences throw instead of being replaced; that
        /// exception derives from ArgumentException, which TryDecode catches.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(CookingRecord value)
        {
            if (value == null || !value.Valid) throw new InvalidDataException("Invalid cooking ledger");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write(Magic);
                writer.Write((byte)2);
                writer.Write(value.World);
                writer.Write(value.Commander);
                // Field order here must match the object initializer in TryDecode exactly.
                foreach (var id in new[] { value.Npc, value.Job, value.Machine, value.Station, value.Input, value.Output, value.BurntItem, value.LastOperation, value.Drop })
                    WriteId(writer, id);
                writer.Write(value.Requested);
                writer.Write(value.Loaded);
                writer.Write(value.Received);
                writer.Write(value.Released);
                writer.Write(value.Lost);
                writer.Write(value.Slot);
                writer.Write(value.Started);
                writer.Write(value.CookSeconds);
                writer.Write((byte)value.State);
                writer.Write((byte)value.Reason);
                // Everything from here to ExplicitOrder exists only in format 2.
                WriteId(writer, value.FuelItem);
                writer.Write(value.FuelLoads);
                writer.Write(value.MaxFuel);
                writer.Write(value.SecondsPerFuel);
                writer.Write(value.Owner);
                writer.Write(value.CommandNonce);
                // A bool is written as one byte, 0 or 1; TryDecode rejects any other value.
                writer.Write(value.ExplicitOrder);
                // Valid caps receipts at 320, so the count always fits in the two-byte prefix.
                writer.Write((ushort)value.Receipts.Count);
                foreach (var receipt in value.Receipts) WriteId(writer, receipt);
                writer.Write(value.Pending != null);
                if (value.Pending != null)
                {
                    var op = value.Pending;
                    WriteId(writer, op.Id);
                    writer.Write((byte)op.Kind);
                    writer.Write((byte)op.Stage);
                    writer.Write(op.BeforeCount);
                    writer.Write(op.AfterCount);
                    WritePacket(writer, op.InventoryBefore);
                    WritePacket(writer, op.InventoryAfter);
                    writer.Write(op.MachineBefore);
                    writer.Write(op.MachineAfter);
                }
                writer.Flush();
                // The bound is checked before hashing, counting the 32 hash bytes still to come.
                if (stream.Length + HashLength > MaximumLength) throw new InvalidDataException("Cooking ledger exceeds bound");
                var body = stream.ToArray();
                using (var sha = SHA256.Create())
                {
                    // The hash is appended to the same stream, so the result is the body followed
                    // by 32 hash bytes.
                    writer.Write(sha.ComputeHash(body));
                    writer.Flush();
                }
                return stream.ToArray();
            }
        }

        public static bool TryDecode(byte[] bytes, long world, string npc, long commander, out CookingRecord record)
        {
            record = null;
            // An empty or missing blob means no saved job: success with a null record.
            if (bytes == null || bytes.Length == 0) return true;
            // 37 bytes is the smallest possible blob: 4 for the magic number, 1 for the format
            // byte and 32 for the hash.
            if (bytes.Length < 37 || bytes.Length > MaximumLength || world == 0 || commander == 0 || !CookingRules.Id(npc)) return false;
            try
            {
                var length = bytes.Length - HashLength;
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(bytes, 0, length);
                    for (int i = 0; i < HashLength; i++)
                        if (hash[i] != bytes[length + i]) return false;
                }
                // The stream covers only the body, so the end check below also rejects stray bytes
                // before the hash.
                using (var stream = new MemoryStream(bytes, 0, length, false))
                using (var reader = new BinaryReader(stream, Utf8, true))
                {
                    if (reader.ReadInt32() != Magic) return false;
                    var version = reader.ReadByte();
                    if (version != 1 && version != 2) return false;
                    // Object initializer members are evaluated in textual order, which reproduces
                    // the write order.
                    var result = new CookingRecord
                    {
                        World = reader.ReadInt64(), Commander = reader.ReadInt64(),
                        Npc = ReadId(reader), Job = ReadId(reader), Machine = ReadId(reader), Station = ReadId(reader), Input = ReadId(reader),
                        Output = ReadId(reader), BurntItem = ReadId(reader), LastOperation = ReadId(reader), Drop = ReadId(reader),
                        Requested = reader.ReadInt32(), Loaded = reader.ReadInt32(), Received = reader.ReadInt32(), Released = reader.ReadInt32(),
                        Lost = reader.ReadInt32(), Slot = reader.ReadInt32(), Started = reader.ReadDouble(), CookSeconds = reader.ReadDouble(),
                        State = (CookingState)reader.ReadByte(), Reason = (CookingReason)reader.ReadByte()
                    };
                    if (version == 2)
                    {
                        result.FuelItem = ReadId(reader);
                        result.FuelLoads = reader.ReadInt32();
                        result.MaxFuel = reader.ReadInt32();
                        result.SecondsPerFuel = reader.ReadDouble();
                        result.Owner = reader.ReadInt64();
                        result.CommandNonce = reader.ReadInt64();
                        var explicitOrder = reader.ReadByte();
                        if (explicitOrder > 1) return false;
                        result.ExplicitOrder = explicitOrder == 1;
                    }
                    // Format 1 stored the receipt count in one byte, format 2 in two.
                    int count = version == 1 ? reader.ReadByte() : reader.ReadUInt16();
                    if (count > 320) return false;
                    for (int i = 0; i < count; i++) result.Receipts.Add(ReadId(reader));
                    var pending = reader.ReadByte();
                    if (pending > 1) return false;
                    if (pending == 1)
                        result.Pending = new CookingOperation
                        {
                            Id = ReadId(reader), Kind = (CookingOperationKind)reader.ReadByte(), Stage = (CookingOperationStage)reader.ReadByte(),
                            BeforeCount = reader.ReadInt32(), AfterCount = reader.ReadInt32(),
                            InventoryBefore = ReadPacket(reader), InventoryAfter = ReadPacket(reader)
                        };
                    // Format 1 has no machine amounts, so they stay 0.
                    if (version == 2 && result.Pending != null)
                    {
                        result.Pending.MachineBefore = reader.ReadDouble();
                        result.Pending.MachineAfter = reader.ReadDouble();
                    }
                    // The world, commander and npc must match the caller's, which keeps a blob
                    // from being loaded for another companion.
                    if (stream.Position != stream.Length || result.World != world || result.Commander != commander || result.Npc != npc || !result.Valid) return false;
                    record = result;
                    return true;
                }
            }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is OverflowException || error is InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Ids are UTF-8 with a two-byte length prefix and at most 512 bytes.
        /// </summary>
        private static void WriteId(BinaryWriter writer, string value)
        {
            var bytes = Utf8.GetBytes(value);
            if (bytes.Length > 512) throw new InvalidDataException("Cooking id exceeds bound");
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadId(BinaryReader reader)
        {
            // The length is checked against the bytes left before reading, so a corrupt prefix
            // fails here.
            int length = reader.ReadUInt16();
            if (length > 512 || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Cooking id exceeds packet");
            return Utf8.GetString(reader.ReadBytes(length));
        }

        private static void WritePacket(BinaryWriter writer, byte[] value)
        {
            writer.Write(value.Length);
            writer.Write(value);
        }

        /// <summary>
        /// Same 65536-byte cap as Valid, and a negative or overlong length fails before any read.
        /// </summary>
        private static byte[] ReadPacket(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            if (length < 0 || length > 65536 || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Cooking inventory exceeds packet");
            return reader.ReadBytes(length);
        }
    }

    public readonly struct CookingNameRow
    {
        public string Input { get; }
        public string InputDisplay { get; }
        public string Output { get; }
        public string OutputDisplay { get; }
        /// <summary>
        /// Null arguments are stored as empty strings, so the properties are never null.
        /// </summary>
        public CookingNameRow(string input, string inputDisplay, string output, string outputDisplay)
        {
            Input = input ?? "";
            InputDisplay = inputDisplay ?? "";
            Output = output ?? "";
            OutputDisplay = outputDisplay ?? "";
        }
    }

    public sealed class CookingNameResult
    {
        public CraftNameStatus Status;
        public string Output = "";
        public System.Collections.Generic.List<string> Options = new System.Collections.Generic.List<string>();
    }
}
