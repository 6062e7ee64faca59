/*
 * Records one observed gathering pickup as a checked, hashed binary receipt and delivers it in a
 * fixed order. ForagingWorkReceipt accepts only a pickup whose inventory grew by exactly the
 * expected amount. It derives OperationId as a SHA-256 hash over the identifying fields, and
 * encodes to a payload followed by that payload's SHA-256 digest; Decode reverses this and also
 * checks world and NPC. ForagingReceiptDelivery holds at most one pending receipt: Load once per
 * world and NPC, Stage a new receipt, then TryDeliver persists it, ensures memory and clears it.
 * Any caught error latches the delivery instance into a failed state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Квитанция о подобранном при сборе дропе, подтверждённая наблюдаемым пополнением сумки напарника.
    /// </summary>
    public sealed class ForagingWorkReceipt
    {
        /// <summary>
        /// Written after the magic value and compared on decode; a different value is rejected as
        /// an unknown schema.
        /// </summary>
        public const int Schema = 1;
        public const int MaximumBytes = 2 * 1024;
        private const uint Magic = 0x5246434CU; // LCFR
        public long WorldUid { get; private set; }
        public string NpcId { get; private set; }
        public long Author { get; private set; }
        public long TaskToken { get; private set; }
        public string ItemUid { get; private set; }
        public string Prefab { get; private set; }
        public int Received { get; private set; }
        public int InventoryBefore { get; private set; }
        public int InventoryAfter { get; private set; }
        public int CollectedBefore { get; private set; }
        /// <summary>
        /// Derived, not stored: 5 collected before plus 3 received gives 8.
        /// </summary>
        public int CollectedAfter { get { return CollectedBefore + Received; } }
        public string OperationId { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Private, so instances come only from CreateVerified or Decode, both of which run
        /// Validate.
        /// </summary>
        private ForagingWorkReceipt(long world, string npc, long author, long task, string uid, string prefab,
            int quantity, int before, int after, int collected, string id, string description)
        {
            WorldUid = world; NpcId = npc; Author = author; TaskToken = task; ItemUid = uid; Prefab = prefab;
            Received = quantity; InventoryBefore = before; InventoryAfter = after; CollectedBefore = collected;
            OperationId = id; Description = description;
        }

        /// <summary>
        /// Подтверждается только полная ожидаемая добавка в сумку; частичное пополнение квитанцию не создаёт.
        /// </summary>
        public static bool WholePickup(bool accepted, int expected, int before, int after, int collected)
        {
            // Example: expected 3, before 10, after 13 and collected 17 pass, because 17 <= 20 -
            // 3. After 12 or collected 18 fails. The long cast keeps after - before from
            // overflowing.
            return accepted && expected > 0 && expected <= 20 && before >= 0 &&
                after >= before && (long)after - before == expected && collected >= 0 &&
                collected <= 20 - expected;
        }

        public static ForagingWorkReceipt CreateVerified(long world, string npc, long author, long task,
            string itemUid, string prefab, bool accepted, int expected, int before, int after, int collected,
            int limit = 0)
        {
            if (!WholePickup(accepted, expected, before, after, collected))
            {
                throw new InvalidDataException("A whole observed foraging pickup is required");
            }
            // With no positive limit there is no surplus, and the description reports the running
            // total.
            int surplus = limit > 0 ? ForagingRules.Surplus(collected, expected, limit) : 0;
            string operation = Operation(world, npc, author, task, itemUid, prefab, expected, before, after, collected);
            // The description is Russian whatever the language setting. With a positive surplus,
            // it reports ForagingRules.Confirmed out of the limit and the surplus left in the bag;
            // otherwise it reports collected + expected, so 17 + 3 gives 20.
            string description = "Во время сбора подобрано с земли: " + prefab +
                ", количество " + expected.ToString() +
                (surplus > 0 ? "; по поручению засчитано " + ForagingRules.Confirmed(collected, expected, limit).ToString() +
                    " из " + limit.ToString() + ", сверх поручения " + surplus.ToString() + " (осталось в сумке)." :
                    "; всего по поручению " + (collected + expected).ToString() + " единиц.");
            ForagingWorkReceipt receipt = new ForagingWorkReceipt(world, npc, author, task, itemUid, prefab,
                expected, before, after, collected, operation, description);
            // Validate also checks text lengths, ids and the prefab, so a receipt built from
            // unsuitable input still throws here.
            receipt.Validate();
            return receipt;
        }

        private void Validate()
        {
            MemoryFact.ValidateText(NpcId, 64, false);
            MemoryFact.ValidateText(ItemUid, 96, false);
            MemoryFact.ValidateText(Prefab, 64, false);
            MemoryFact.ValidateText(Description, 384, false);
            // A zero world or author, a non-positive task token, a prefab other than Ooze that
            // ForagingRules does not target, or counts that fail WholePickup all throw.
            if (WorldUid == 0L || Author == 0L || TaskToken <= 0L ||
                (!ForagingRules.IsTargetable(Prefab) && Prefab != "Ooze") ||
                !WholePickup(true, Received, InventoryBefore, InventoryAfter, CollectedBefore))
            {
                throw new InvalidDataException("Invalid verified foraging receipt");
            }
            // Recomputing the hash ties OperationId to the stored fields, so a decoded receipt
            // whose fields were altered is rejected even if its checksum was rebuilt.
            if (OperationId != Operation(WorldUid, NpcId, Author, TaskToken, ItemUid, Prefab, Received, InventoryBefore,
                    InventoryAfter, CollectedBefore))
            {
                throw new InvalidDataException("Foraging receipt operation mismatch");
            }
        }

        private static string Operation(long world, string npc, long author, long task, string uid, string prefab,
            int quantity, int before, int after, int collected)
        {
            // The versioned tag written first sets these hashes apart from other data built from
            // the same fields. The strict UTF-8 encoder throws on invalid surrogates instead of
            // substituting. The result is 64 lowercase hex characters.
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, new UTF8Encoding(false, true), true))
            {
                writer.Write("foraging-work-v1"); writer.Write(world); writer.Write(npc); writer.Write(author);
                writer.Write(task); writer.Write(uid); writer.Write(prefab); writer.Write(quantity);
                writer.Write(before); writer.Write(after); writer.Write(collected); writer.Flush();
                using (SHA256 sha = SHA256.Create())
                {
                    StringBuilder hex = new StringBuilder(64);
                    foreach (byte item in sha.ComputeHash(buffer.ToArray())) hex.Append(item.ToString("x2"));
                    return hex.ToString();
                }
            }
        }

        public byte[] Encode()
        {
            // Validating before writing keeps Encode from emitting bytes that Decode would refuse.
            Validate();
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, new UTF8Encoding(false, true), true))
            {
                // Field order here must match the reads in Decode exactly; BinaryWriter
                // length-prefixes each string.
                writer.Write(Magic); writer.Write(Schema); writer.Write(WorldUid); writer.Write(NpcId);
                writer.Write(Author); writer.Write(TaskToken); writer.Write(ItemUid); writer.Write(Prefab);
                writer.Write(Received); writer.Write(InventoryBefore); writer.Write(InventoryAfter);
                writer.Write(CollectedBefore); writer.Write(OperationId); writer.Write(Description); writer.Flush();
                byte[] payload = buffer.ToArray();
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] digest = sha.ComputeHash(payload);
                    byte[] result = new byte[payload.Length + digest.Length];
                    // The size limit covers the payload plus the 32-byte digest and is checked
                    // after hashing.
                    if (result.Length > MaximumBytes) throw new InvalidDataException("Foraging receipt is too large");
                    Buffer.BlockCopy(payload, 0, result, 0, payload.Length);
                    Buffer.BlockCopy(digest, 0, result, payload.Length, digest.Length);
                    return result;
                }
            }
        }

        public static ForagingWorkReceipt Decode(byte[] data, long world, string npc)
        {
            if (data == null || data.Length < 4 + 4 + 32 || data.Length > MaximumBytes)
            {
                throw new InvalidDataException("Invalid foraging receipt size");
            }
            byte[] payload = new byte[data.Length - 32]; byte[] digest = new byte[32];
            Buffer.BlockCopy(data, 0, payload, 0, payload.Length);
            Buffer.BlockCopy(data, payload.Length, digest, 0, 32);
            // The checksum is compared before any field is read, so a corrupted payload never
            // reaches the reader.
            using (SHA256 sha = SHA256.Create()) if (!Same(sha.ComputeHash(payload), digest)) throw new InvalidDataException("Foraging receipt checksum mismatch");
            using (MemoryStream input = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(input, new UTF8Encoding(false, true), true))
            {
                if (reader.ReadUInt32() != Magic || reader.ReadInt32() != Schema) throw new InvalidDataException("Unknown foraging receipt schema");
                ForagingWorkReceipt receipt = new ForagingWorkReceipt(
                    reader.ReadInt64(), reader.ReadString(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadString(),
                    reader.ReadString(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                    reader.ReadString(), reader.ReadString());
                receipt.Validate();
                // Trailing bytes after the description, or a receipt for another world or NPC, are
                // rejected even when the checksum matches.
                if (input.Position != input.Length || receipt.WorldUid != world || receipt.NpcId != npc)
                {
                    throw new InvalidDataException("Foraging receipt identity or trailing data mismatch");
                }
                return receipt;
            }
        }

        public static bool Same(byte[] first, byte[] second)
        {
            // Two nulls count as equal, and one null as unequal. Differences are OR-ed over every
            // byte instead of stopping at the first mismatch, so the loop's time depends only on
            // length.
            if (first == null || second == null) return first == second;
            if (first.Length != second.Length) return false;
            int result = 0;
            for (int index = 0; index < first.Length; ++index) result |= first[index] ^ second[index];
            return result == 0;
        }
    }

    /// <summary>Доставка квитанции: сначала сохраняется квитанция, затем память, затем очистка.</summary>
    public sealed class ForagingReceiptDelivery
    {
        /// <summary>
        /// The first successful Load fixes the identity; later loads must repeat it.
        /// </summary>
        private bool loaded;
        private long world;
        private string npc = "";
        /// <summary>
        /// Holds the bytes as received or last staged and is cleared after delivery; OriginalBytes
        /// hands out a copy.
        /// </summary>
        private byte[] original;
        public ForagingWorkReceipt Pending { get; private set; }
        public bool Failed { get; private set; }
        public string LastError { get; private set; } = "";
        public byte[] OriginalBytes { get { return original == null ? null : (byte[])original.Clone(); } }

        public bool Load(byte[] bytes, long worldUid, string npcId)
        {
            // Failure is permanent for the instance, since nothing here sets Failed back to false.
            if (Failed) return false;
            if (loaded)
            {
                // A repeated Load with the same identity returns true without decoding the new
                // bytes. With a different identity, it fails the instance.
                if (world != worldUid || npc != npcId) Fail("Foraging receipt identity changed");
                return !Failed;
            }
            original = bytes == null ? null : (byte[])bytes.Clone();
            try
            {
                MemoryFact.ValidateText(npcId, 64, false);
                if (worldUid == 0L) throw new InvalidDataException("Foraging receipt world is unavailable");
                // Null bytes mean nothing is pending and still count as a successful load.
                Pending = bytes == null ? null : ForagingWorkReceipt.Decode(bytes, worldUid, npcId);
                world = worldUid; npc = npcId; loaded = true;
                return true;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException ||
                ex is InvalidOperationException || ex is FormatException || ex is OverflowException)
            {
                Fail(ex.Message); return false;
            }
        }

        public bool Stage(ForagingWorkReceipt receipt)
        {
            // Only one receipt may be pending; staging a second before delivery returns false.
            if (Failed || !loaded || Pending != null || receipt == null) return false;
            try
            {
                byte[] bytes = receipt.Encode();
                // Encode runs first, so an invalid receipt fails the whole instance, while an
                // identity mismatch only returns false.
                if (receipt.WorldUid != world || receipt.NpcId != npc) return false;
                Pending = receipt; original = bytes; return true;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException ||
                ex is InvalidOperationException || ex is FormatException || ex is OverflowException)
            {
                Fail(ex.Message); return false;
            }
        }

        public bool TryDeliver(Func<byte[], bool> persistReceipt, Func<ForagingWorkReceipt, bool> ensureMemory,
            Func<bool> clearReceipt)
        {
            if (Failed || !loaded || persistReceipt == null || ensureMemory == null || clearReceipt == null) return false;
            // With nothing pending, delivery succeeds without calling any callback.
            if (Pending == null) return true;
            try
            {
                // Steps run in order and stop at the first false: persist, then memory, then
                // clear. Failed is rechecked after each step because a callback may call Fail. On
                // a false result Pending stays set, so a later call repeats all three steps.
                if (!persistReceipt(Pending.Encode()) || Failed || !ensureMemory(Pending) || Failed ||
                    !clearReceipt() || Failed)
                {
                    return false;
                }
                // Only after all three steps succeed is the receipt dropped.
                Pending = null; original = null; return true;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException ||
                ex is InvalidOperationException || ex is FormatException || ex is OverflowException)
            {
                Fail(ex.Message); return false;
            }
        }

        public void Fail(string error)
        {
            if (Failed) return;
            Failed = true;
            // The first error is kept, and a blank message gets a generic text.
            LastError = String.IsNullOrWhiteSpace(error) ? "Foraging receipt failure" : error;
        }
    }

    /// <summary>Область сбора: заданная зона или коридор вокруг сопровождаемого командира.</summary>
    public static class ForagingFollowScope
    {
        public const int FixedArea = 0;
        public const int FollowCorridor = 1;
        public const float MaximumDeviation = 6f;
        public const float MaximumCommanderDistance = 4.5f;

        public static bool ValidScope(int scope)
        {
            return scope == FixedArea || scope == FollowCorridor;
        }

        /// <summary>
        /// Example: companion 3 from the commander, target 5 and deviation 6 pass. Companion 5
        /// exceeds 4.5 and deviation 7 exceeds 6, so both fail. Negative or non-finite inputs also
        /// fail.
        /// </summary>
        public static bool Allows(float npcCommanderDistance, float targetCommanderDistance, float maximumDeviation)
        {
            return Finite(npcCommanderDistance) && Finite(targetCommanderDistance) && Finite(maximumDeviation) &&
                npcCommanderDistance >= 0f && npcCommanderDistance <= MaximumCommanderDistance && maximumDeviation > 0f &&
                maximumDeviation <= MaximumDeviation && targetCommanderDistance >= 0f &&
                targetCommanderDistance <= maximumDeviation;
        }

        private static bool Finite(float value)
        {
            return !Single.IsNaN(value) && !Single.IsInfinity(value);
        }
    }
}
