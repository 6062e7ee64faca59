/*
 * Converts a KnowledgeBase into a checksummed byte container and back again. Encode walks every
 * table twice through the Sink abstraction. The first pass, through Collector, gathers each
 * distinct string into a pool sorted by ordinal comparison. The second pass, through BinarySink,
 * writes rows with strings as pool indices, integers as zigzag varints, floats as four bytes and
 * booleans as one byte. The header and the pool come before the rows, and a SHA-256 digest of the
 * payload closes the blob. Decode checks size and digest, then reads the same sequence back field
 * for field, so WriteTables and ReadTables must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    /// <summary>Deterministic container round trips between a dump and bundled bytes.</summary>
    public static class KnowledgeCodec
    {
        /// <summary>
        /// Written as an unsigned 16-bit value right after the magic number; ReadHeader refuses any
        /// other value.
        /// </summary>
        public const int ContainerVersion = 1;
        /// <summary>
        /// Bound on the whole blob, digest included: 32 * 1024 * 1024 = 33,554,432 bytes. Encode
        /// throws once payload plus digest passes it, and Open refuses larger input.
        /// </summary>
        public const int MaximumBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Decode-side cap on string pool entries, checked together with the remaining byte count.
        /// </summary>
        public const int MaximumStrings = 400_000;
        /// <summary>
        /// Largest UTF-8 byte length Decode accepts for one pool string; header strings use their
        /// own 640-byte limit in ReadHeader.
        /// </summary>
        public const int MaximumStringBytes = 1024;

        /// <summary>
        /// Written by BinaryWriter in little-endian order and reassembled the same way by
        /// Reader.Raw32, so the two sides compare equal.
        /// </summary>
        private const uint Magic = 0x424B434C;
        /// <summary>
        /// Size of a SHA-256 digest; used both for the trailing checksum and for the expected
        /// length of the AssemblySha256 identity.
        /// </summary>
        private const int DigestBytes = 32;

        /// <summary>
        /// Builds the string pool first, because row strings are written as pool indices and the
        /// pool must already be on disk before any row. Throws ArgumentNullException for a null
        /// base, InvalidOperationException when the result would exceed MaximumBytes, and
        /// ArgumentException or FormatException from Hex for malformed identities.
        /// </summary>
        public static byte[] Encode(KnowledgeBase kb)
        {
            if (kb == null)
            {
                throw new ArgumentNullException(nameof(kb));
            }

            // First pass: Collector records strings only and discards every number and boolean, so
            // nothing is written yet.
            Collector collector = new Collector();
            WriteTables(collector, kb);
            List<string> pool = collector.Sorted();
            // Maps each pool string to its position, which BinarySink writes as a varint. For
            // example, a pool of "", "Axe", "Wood" gives indices 0, 1, 2.
            Dictionary<string, int> poolIndex = new Dictionary<string, int>(pool.Count, StringComparer.Ordinal);
            for (int i = 0; i < pool.Count; i++)
            {
                poolIndex[pool[i]] = i;
            }

            byte[] payload;
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory, new UTF8Encoding(false), true))
            {
                KbHeader h = kb.Header;
                writer.Write(Magic);
                writer.Write((ushort)ContainerVersion);
                // Reserved field; ReadHeader rejects a blob where it is not zero.
                writer.Write((ushort)0);
                // The four header integers are raw 32-bit little-endian values. On read, the
                // schema must be 1, the build at least -1, the dump schema non-negative, and only
                // the low 16 bits of the partial mask may be set.
                writer.Write(h.SchemaVersion);
                writer.Write(h.DumpSchemaVersion);
                writer.Write(h.GameBuild);
                writer.Write(h.PartialMask);
                // Header strings are written inline with a length prefix rather than pooled, since
                // the pool has not been written at this point.
                DirectString(writer, h.GameVersion);
                DirectString(writer, h.GameVersionString);
                DirectString(writer, h.DumpLanguage);
                DirectString(writer, h.Source);
                // Identities are stored as one length byte followed by raw bytes: 32 for the
                // assembly digest and 16 for the module id, or a single zero byte when the hex
                // text is empty.
                Hex(writer, h.AssemblySha256, DigestBytes);
                Hex(writer, h.AssemblyMvid, 16);
                // One raw 32-bit row count per table. ReadHeader reads exactly 16 of them, each in
                // 0..100,000, in the same order as the tables in WriteTables.
                foreach (int count in kb.TableCounts())
                {
                    writer.Write(count);
                }

                // Pool size as a raw 32-bit value, then each string inline. The pool is already
                // sorted ordinally, which Decode requires as strictly ascending order.
                writer.Write(pool.Count);
                foreach (string value in pool)
                {
                    DirectString(writer, value);
                }

                // Second pass over the same rows; this time strings become indices from poolIndex
                // and the other fields are written.
                WriteTables(new BinarySink(writer, poolIndex), kb);
                payload = memory.ToArray();
            }

            // The bound is checked only after the payload is fully built, so an oversized base
            // costs a complete encode before it is refused.
            if (payload.Length + DigestBytes > MaximumBytes)
            {
                throw new InvalidOperationException("Knowledge base exceeds the container size bound");
            }

            // Final layout is the payload immediately followed by its 32-byte SHA-256; Open
            // recomputes the digest over everything except those last 32 bytes.
            byte[] blob = new byte[payload.Length + DigestBytes];
            Buffer.BlockCopy(payload, 0, blob, 0, payload.Length);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] sum = sha.ComputeHash(payload);
                Buffer.BlockCopy(sum, 0, blob, payload.Length, DigestBytes);
            }

            return blob;
        }

        /// <summary>
        /// Writes a varint byte count followed by the UTF-8 bytes, with null treated as the empty
        /// string. For example, "Axe" becomes 0x03 followed by three bytes.
        /// </summary>
        private static void DirectString(BinaryWriter writer, string value)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(value ?? "");
            Varint(writer, (uint)bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Packs a hex string into a length byte and the decoded bytes. Null or empty text is
        /// written as the single byte 0, which HexBytes reads back as "". Any other length than
        /// twice the expected byte count throws ArgumentException.
        /// </summary>
        private static void Hex(BinaryWriter writer, string hex, int bytes)
        {
            if (string.IsNullOrEmpty(hex))
            {
                writer.Write((byte)0);
                return;
            }

            if (hex.Length != bytes * 2)
            {
                throw new ArgumentException("Bad hex identity");
            }

            writer.Write((byte)bytes);
            for (int i = 0; i < bytes; i++)
            {
                // Each pair of characters is parsed as base 16; a pair that is not hex makes
                // Convert.ToByte throw FormatException.
                writer.Write(Convert.ToByte(hex.Substring(i * 2, 2), 16));
            }
        }

        /// <summary>
        /// Unsigned LEB128-style encoding: seven bits per byte, lowest bits first, with the high
        /// bit marking that more bytes follow. For example, 300 becomes 0xAC (44 with the
        /// continuation bit) then 0x02. Values below 128 take one byte and a full 32-bit value
        /// takes five.
        /// </summary>
        internal static void Varint(BinaryWriter writer, uint value)
        {
            while (value >= 0x80)
            {
                writer.Write((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }

            writer.Write((byte)value);
        }

        /// <summary>
        /// Single source of the field order for all 16 tables. Collector and BinarySink both run
        /// through it, so they see the same string sequence. ReadTables must read the same fields
        /// in the same order. Rows are written in the order each collection yields them, and Decode
        /// refuses any table whose ids are not strictly ascending by ordinal comparison.
        /// </summary>
        private static void WriteTables(Sink w, KnowledgeBase kb)
        {
            foreach (KbItem r in kb.Items)
            {
                // Dlc sits fourth in the stream even though the KbItem constructor takes it last,
                // as ReadTables shows.
                w.S(r.Id); w.S(r.Token); w.S(r.English); w.S(r.Dlc); w.S(r.Type);
                w.S(r.Skill); w.I(r.ToolTier); w.F(r.DamageChop); w.F(r.DamagePickaxe);
                w.S(r.SetName); w.I(r.SetSize); w.I(r.MaxStack); w.F(r.Weight); w.B(r.Teleportable); w.S(r.BuildPieces);
            }

            foreach (KbRecipe r in kb.Recipes)
            {
                w.S(r.Id); w.S(r.Output); w.I(r.Amount); w.S(r.Station); w.I(r.MinStationLevel);
                w.B(r.OnlyOneIngredient); w.B(r.UpgradeOnly); Ingredients(w, r.Ingredients);
            }

            foreach (KbPiece r in kb.Pieces)
            {
                w.S(r.Id); w.S(r.Token); w.S(r.English); w.S(r.Category); w.S(r.Station);
                w.S(r.ExtensionOf); w.F(r.ExtensionMaxDistance); w.B(r.ExtensionStack);
                // Flag enums are written through their int value and cast back on read, so unknown
                // bits survive a round trip unchanged.
                w.B(r.AllowedInDungeons); w.I((int)r.OnlyInBiomes); Strings(w, r.Tables);
                Ingredients(w, r.Resources);
            }

            foreach (KbStation r in kb.Stations)
            {
                w.S(r.Id); w.S(r.Token); w.S(r.English); w.S(r.BuildStation); w.I(r.MaxLevel);
                w.F(r.BuildRange); w.B(r.RequireRoof); w.B(r.RequireFire);
                Ingredients(w, r.BuildResources);
                // Extension count goes through the zigzag integer path; ReadTables reads it with
                // Length(64), so more than 64 extensions cannot be decoded.
                w.I(r.Extensions.Count);
                foreach (KbStationExtension e in r.Extensions)
                {
                    w.S(e.Piece); w.S(e.English); w.F(e.MaxDistance); w.B(e.Stack);
                    w.S(e.BuildStation); Ingredients(w, e.Resources);
                }
            }

            foreach (KbConversion r in kb.Conversions)
            {
                w.S(r.Id); w.S(r.Device); w.S(r.DeviceEnglish); w.S(r.Kind); w.S(r.Input);
                w.S(r.Output); w.I(r.InputAmount); w.S(r.FuelItem); w.F(r.FuelPerProduct);
                w.F(r.SecondsPerProduct); w.I(r.ProducedAmount); w.I(r.MaxInput); w.I(r.MaxFuel);
                w.B(r.RequiresRoof); w.B(r.RequiresFire); w.S(r.Skill); w.I((int)r.Biomes);
            }

            foreach (KbPickable r in kb.Pickables)
            {
                w.S(r.Id); w.S(r.Kind); w.F(r.RespawnMinutes); Drops(w, r.Yields);
            }

            foreach (KbDestructible r in kb.Destructibles)
            {
                w.S(r.Id); w.I((int)r.Kinds); w.F(r.Health); w.I(r.MinToolTier); Strings(w, r.Needs);
                // A drop table is written even when it has no entries. Reader.Table maps an
                // all-default empty table back to KbDropTable.Empty.
                Table(w, r.Drops); w.S(r.LogPrefab); w.S(r.StubPrefab); w.S(r.SubLogPrefab); w.S(r.SpawnWhenDestroyed);
            }

            foreach (KbCreature r in kb.Creatures)
            {
                w.S(r.Id); w.S(r.Token); w.S(r.English); w.S(r.Faction); w.S(r.Group);
                w.B(r.IsBoss); w.S(r.BossEvent); w.S(r.DefeatGlobalKey); w.F(r.Health);
                w.B(r.Flying); w.B(r.CanSwim); w.B(r.Tameable); w.B(r.NightOnly);
                // DayOnly comes after the drop list rather than next to NightOnly, and ReadTables
                // follows that placement.
                w.F(r.MaxAttackDamage); w.I(r.AttackCount); w.S(r.Trophy); Drops(w, r.Drops); w.B(r.DayOnly);
            }

            foreach (KbSpawn r in kb.Spawns)
            {
                w.S(r.Id); w.S(r.Creature); w.I((int)r.Biomes); w.I((int)r.Areas);
                w.F(r.AltitudeMin); w.F(r.AltitudeMax); w.F(r.DistanceMin); w.F(r.DistanceMax);
                w.I(r.GroupMin); w.I(r.GroupMax); w.I(r.MaxSpawned); w.F(r.Chance); w.F(r.Interval);
                w.I(r.MinLevel); w.I(r.MaxLevel); w.B(r.AtNight); w.B(r.AtDay); w.B(r.InForest);
                w.B(r.OutsideForest); w.B(r.InLava); w.B(r.OutsideLava); w.S(r.RequiredGlobalKey);
                Strings(w, r.Environments);
            }

            foreach (KbVegetation r in kb.Vegetation)
            {
                w.S(r.Id); w.S(r.Prefab); w.I((int)r.Biomes); w.I((int)r.Areas);
                w.F(r.PerZoneMin); w.F(r.PerZoneMax); w.F(r.AltitudeMin); w.F(r.AltitudeMax);
                w.F(r.DistanceMin); w.F(r.DistanceMax); w.B(r.InForest);
            }

            foreach (KbLocation r in kb.Locations)
            {
                w.S(r.Id); w.S(r.Name); w.S(r.PrefabName); w.I((int)r.Biomes); w.I((int)r.Areas);
                w.I(r.Quantity); w.B(r.Unique); w.S(r.Group); w.F(r.AltitudeMin); w.F(r.AltitudeMax);
                w.F(r.DistanceMin); w.F(r.DistanceMax); w.B(r.IsDungeon); w.B(r.HasInterior);
                w.S(r.DungeonAlgorithm); w.S(r.InteriorEnvironment); w.I(r.EnemyMinLevel); w.I(r.EnemyMaxLevel);
            }

            foreach (KbLocationPart r in kb.Parts)
            {
                w.S(r.Id); w.S(r.Location); w.S(r.Scope); w.I((int)r.Kind); w.S(r.Ref); w.S(r.Name);
                w.I(r.Count); w.I(r.AmountMin); w.I(r.AmountMax); w.F(r.Chance); w.I(r.LevelMin);
                w.I(r.LevelMax); w.F(r.RespawnMinutes); w.S(r.GlobalKey); w.S(r.BlockingKey);
                Strings(w, r.Items); Table(w, r.Loot);
            }

            foreach (KbAltar r in kb.Altars)
            {
                w.S(r.Id); w.S(r.SourceKind); w.S(r.SourceName); w.S(r.English); w.S(r.BossItem);
                w.I(r.BossItems); w.S(r.BossPrefab); w.S(r.BossTrophy); w.S(r.BossDefeatKey);
                w.S(r.SetGlobalKey); w.B(r.UseItemStands);
            }

            foreach (KbLoot r in kb.Loot)
            {
                w.S(r.Id); w.S(r.Source); w.S(r.Prefab); Table(w, r.Table);
            }

            foreach (KbTrade r in kb.Trades)
            {
                w.S(r.Id); w.S(r.Trader); w.S(r.TraderEnglish); w.S(r.Item); w.I(r.Stack);
                w.I(r.Price); w.S(r.RequiredGlobalKey);
            }

            foreach (KbBiomeInfo r in kb.Biomes)
            {
                w.S(r.Id); w.S(r.Name); w.I((int)r.Flags); Strings(w, r.Environments);
            }
        }

        /// <summary>
        /// Writes a count and then one pool index per entry. ReadTables accepts at most 128 entries
        /// here.
        /// </summary>
        private static void Strings(Sink w, IReadOnlyList<string> list)
        {
            w.I(list.Count);
            foreach (string value in list)
            {
                w.S(value);
            }
        }

        /// <summary>
        /// Each ingredient is an item string and three integers. The reader caps the list at 32
        /// entries.
        /// </summary>
        private static void Ingredients(Sink w, IReadOnlyList<KbIngredient> list)
        {
            w.I(list.Count);
            foreach (KbIngredient i in list)
            {
                w.S(i.Item); w.I(i.Amount); w.I(i.AmountPerLevel); w.I(i.ExtraAmountOnlyOne);
            }
        }

        /// <summary>
        /// Each drop is an item, min, max, chance and two flags. The reader caps the list at 512
        /// entries.
        /// </summary>
        private static void Drops(Sink w, IReadOnlyList<KbDrop> list)
        {
            w.I(list.Count);
            foreach (KbDrop d in list)
            {
                w.S(d.Item); w.I(d.Min); w.I(d.Max); w.F(d.Chance); w.B(d.LevelMultiplier); w.B(d.OnePerPlayer);
            }
        }

        /// <summary>
        /// The table-level fields come before the entry count. Each entry is an item, min, max,
        /// weight and a flag, and the reader caps entries at 512.
        /// </summary>
        private static void Table(Sink w, KbDropTable t)
        {
            w.I(t.DropMin); w.I(t.DropMax); w.F(t.DropChance); w.B(t.OneOfEach); w.I(t.Entries.Count);
            foreach (KbDropEntry e in t.Entries)
            {
                w.S(e.Item); w.I(e.Min); w.I(e.Max); w.F(e.Weight); w.B(e.DontScale);
            }
        }

        // ------------------------------------------------------------------
        // Decoding

        /// <summary>Header and row counts only; no tables are read.</summary>
        public static bool TryReadHeader(byte[] blob, out KbHeader header, out int[] counts, out string error)
        {
            // Outputs are cleared first so that callers never see partial values after a failure.
            header = null;
            counts = null;
            error = "";
            try
            {
                // Open still hashes the whole blob, so a damaged file fails here even though the
                // string pool and the tables are never parsed or checked.
                ReadHeader(Open(blob, out _), out header, out counts);
                return true;
            }
            catch (Exception ex) when (IsDataError(ex))
            {
                // Only exceptions accepted by IsDataError become a false result with the message;
                // any other exception propagates to the caller.
                header = null;
                counts = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Full validation path: size and checksum, header, ordered string pool, every table with
        /// id ordering, exact end of payload, and finally the semantic checks in
        /// KnowledgeBase.TryCreate. Data errors become a failed KnowledgeLoadResult carrying the
        /// exception message.
        /// </summary>
        public static KnowledgeLoadResult Decode(byte[] blob)
        {
            try
            {
                // The payload length is kept to confirm at the end that every byte before the
                // digest was consumed.
                Reader r = Open(blob, out int payload);
                ReadHeader(r, out KbHeader header, out int[] counts);
                int stringCount = r.Raw32();
                // Every pool string needs at least its one-byte length prefix, so a count above
                // the remaining bytes cannot be valid and is refused before the array is
                // allocated.
                if (stringCount < 0 || stringCount > MaximumStrings || stringCount > r.Remaining)
                {
                    throw new InvalidDataException("Invalid string count");
                }

                string[] pool = new string[stringCount];
                for (int i = 0; i < stringCount; i++)
                {
                    pool[i] = r.Direct(MaximumStringBytes);
                    // Strict ordinal order rules out duplicate strings and matches the order
                    // Collector.Sorted produces. For example, "b" followed by "a", or "a" followed
                    // by "a", is refused.
                    if (i > 0 && string.CompareOrdinal(pool[i - 1], pool[i]) >= 0)
                    {
                        throw new InvalidDataException("String table is not strictly ordered");
                    }
                }

                // Reader.Strings starts out empty, so any S() call before this point would fail as
                // out of range.
                r.Strings = pool;

                KnowledgeDraft draft = new KnowledgeDraft { Header = header };
                ReadTables(r, counts, draft);
                // Bytes left between the last row and the digest count as corruption, even though
                // the checksum matched.
                if (r.Position != payload)
                {
                    throw new InvalidDataException("Unexpected trailing bytes");
                }

                if (!KnowledgeBase.TryCreate(draft, out KnowledgeBase kb, out IReadOnlyList<string> problems))
                {
                    // Only the first three problems go into the message, keeping it short when
                    // many rows fail.
                    throw new InvalidDataException("Knowledge base refused: "
                        + string.Join("; ", problems.Take(3)));
                }

                return KnowledgeLoadResult.Ok(kb);
            }
            catch (Exception ex) when (IsDataError(ex))
            {
                return KnowledgeLoadResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Decides which exceptions count as bad input and become a failure result.
        /// EndOfStreamException is also an IOException, and ArgumentException covers its null and
        /// range subclasses. Any type not listed is rethrown.
        /// </summary>
        private static bool IsDataError(Exception ex)
        {
            return ex is InvalidDataException || ex is EndOfStreamException || ex is IOException
                || ex is ArgumentException || ex is OverflowException
                || ex is DecoderFallbackException || ex is IndexOutOfRangeException || ex is FormatException;
        }

        private static Reader Open(byte[] blob, out int payloadLength)
        {
            // 44 bytes (12 plus the 32-byte digest) is the smallest blob accepted before hashing.
            // Null input is refused here instead of throwing.
            if (blob == null || blob.Length < 12 + DigestBytes || blob.Length > MaximumBytes)
            {
                throw new InvalidDataException("Invalid knowledge base size");
            }

            payloadLength = blob.Length - DigestBytes;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(blob, 0, payloadLength);
                // Every one of the 32 digest bytes is XORed and ORed into diff without stopping
                // early, so the loop runs the same number of steps whether or not the digests
                // match.
                int diff = 0;
                for (int i = 0; i < DigestBytes; i++)
                {
                    diff |= digest[i] ^ blob[payloadLength + i];
                }

                if (diff != 0)
                {
                    throw new InvalidDataException("Knowledge base checksum mismatch");
                }
            }

            // The reader's limit is the payload length, so the digest bytes can never be read as
            // data.
            return new Reader(blob, payloadLength);
        }

        /// <summary>
        /// Reads the fields in the order Encode wrote them. The numeric header values are checked
        /// only after the strings, identities and counts are read, so a truncated header reports
        /// end of data first.
        /// </summary>
        private static void ReadHeader(Reader r, out KbHeader header, out int[] counts)
        {
            if (r.Raw32() != Magic)
            {
                throw new InvalidDataException("Not a knowledge base");
            }

            int container = r.U16();
            if (container != ContainerVersion)
            {
                throw new InvalidDataException("Unknown container version " + container);
            }

            // The reserved field has to be exactly zero.
            if (r.U16() != 0)
            {
                throw new InvalidDataException("Reserved bits are set");
            }

            int schema = r.Raw32();
            // Only schema 1 is understood; Encode writes whatever SchemaVersion the header holds.
            if (schema != 1)
            {
                throw new InvalidDataException("Unknown knowledge schema " + schema);
            }

            int dumpSchema = r.Raw32();
            int build = r.Raw32();
            int partial = r.Raw32();
            // Each header string may take up to 640 UTF-8 bytes.
            int text = 8 * 80;
            string gameVersion = r.Direct(text);
            string versionString = r.Direct(text);
            string language = r.Direct(text);
            string source = r.Direct(text);
            string digest = r.HexBytes(DigestBytes);
            string mvid = r.HexBytes(16);
            // Exactly 16 tables. The index also picks the table name from KnowledgeBase.TableNames
            // for the error message.
            counts = new int[16];
            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = r.Raw32();
                if (counts[i] < 0 || counts[i] > 100_000)
                {
                    throw new InvalidDataException("Invalid row count in table " + KnowledgeBase.TableNames[i]);
                }
            }

            // Build may be -1 but nothing lower. The partial mask must fit in 16 bits, so a value
            // such as 0x10000 is rejected.
            if (build < -1 || dumpSchema < 0 || (partial & ~0xFFFF) != 0)
            {
                throw new InvalidDataException("Invalid header values");
            }

            // The constructor's argument order differs from stream order: build before the
            // identities, and dump schema, language and partial mask after them.
            header = new KbHeader(schema, gameVersion, build, digest, mvid, versionString, dumpSchema, language, partial, source);
        }

        /// <summary>
        /// Mirrors WriteTables field by field. Local variables are read first in stream order and
        /// then passed to constructors whose parameter order often differs. After each row is
        /// built, its id is checked against the previous row of the same table.
        /// </summary>
        private static void ReadTables(Reader r, int[] counts, KnowledgeDraft d)
        {
            // Rejects counts that cannot fit the remaining bytes before any row is allocated or
            // read.
            r.Fits(counts);
            // The ordering check restarts for each table; ids only need to ascend within one
            // table.
            string last = "";
            for (int i = 0; i < counts[0]; i++)
            {
                string id = r.S(); string token = r.S(); string english = r.S(); string dlc = r.S(); string type = r.S();
                string skill = r.S(); int tier = r.I(); float chop = r.F(); float pickaxe = r.F(); string setName = r.S();
                int setSize = r.I(); int stack = r.I(); float weight = r.F(); bool teleport = r.B(); string build = r.S();
                KbItem row = new KbItem(
                    id, token, english, type, skill, tier, chop, pickaxe, setName, setSize, stack, weight, teleport, build, dlc);
                // Ordering uses row.Id, the value the constructed row exposes, rather than the
                // local id.
                r.Order(i, ref last, row.Id);
                d.Items.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[1]; i++)
            {
                string id = r.S(); string output = r.S(); int amount = r.I(); string station = r.S(); int level = r.I();
                bool only = r.B(); bool upgrade = r.B(); IReadOnlyList<KbIngredient> ingredients = r.Ingredients();
                KbRecipe row = new KbRecipe(id, output, amount, station, level, ingredients, only, upgrade);
                r.Order(i, ref last, row.Id);
                d.Recipes.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[2]; i++)
            {
                string id = r.S(); string token = r.S(); string english = r.S(); string category = r.S(); string station = r.S();
                string extensionOf = r.S(); float extensionMaxDistance = r.F(); bool extensionStack = r.B();
                bool dungeons = r.B(); KbBiome only = (KbBiome)r.I();
                IReadOnlyList<string> tables = r.StringList(); IReadOnlyList<KbIngredient> resources = r.Ingredients();
                KbPiece row = new KbPiece(
                    id, token, english, category, station, resources, tables, extensionOf, extensionMaxDistance, extensionStack, only, dungeons);
                r.Order(i, ref last, row.Id);
                d.Pieces.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[3]; i++)
            {
                string id = r.S(); string token = r.S(); string english = r.S(); string buildStation = r.S();
                int maximumLevel = r.I(); float buildRange = r.F(); bool roof = r.B(); bool fire = r.B();
                // An extension count above 64 or above the remaining bytes is rejected before the
                // list is allocated.
                IReadOnlyList<KbIngredient> resources = r.Ingredients(); int extensions = r.Length(64);
                List<KbStationExtension> list = new List<KbStationExtension>(extensions);
                for (int e = 0; e < extensions; e++)
                {
                    string piece = r.S(); string pieceEnglish = r.S(); float distance = r.F(); bool stack = r.B();
                    string extensionBuildStation = r.S();
                    // C# evaluates arguments left to right, so r.Ingredients() runs after
                    // extensionBuildStation has been read, matching the write order.
                    list.Add(new KbStationExtension(piece, pieceEnglish, distance, stack, extensionBuildStation, r.Ingredients()));
                }

                KbStation row = new KbStation(id, token, english, buildStation, resources, maximumLevel, buildRange, roof, fire, list);
                r.Order(i, ref last, row.Id);
                d.Stations.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[4]; i++)
            {
                string id = r.S(); string device = r.S(); string deviceEnglish = r.S(); string kind = r.S(); string input = r.S();
                string output = r.S(); int inputAmount = r.I(); string fuel = r.S(); float fuelPer = r.F();
                float seconds = r.F(); int produced = r.I(); int maximumInput = r.I(); int maximumFuel = r.I(); bool roof = r.B();
                bool fire = r.B(); string skill = r.S(); KbBiome biomes = (KbBiome)r.I();
                // Note the constructor order: input and output come before kind and the English
                // device name, unlike the stream.
                KbConversion row = new KbConversion(
                    id, device, input, output, kind, deviceEnglish, inputAmount, fuel, fuelPer, seconds,
                    produced, maximumInput, maximumFuel, roof, fire, skill, biomes);
                r.Order(i, ref last, row.Id);
                d.Conversions.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[5]; i++)
            {
                string id = r.S(); string kind = r.S(); float respawn = r.F(); IReadOnlyList<KbDrop> yields = r.Drops();
                KbPickable row = new KbPickable(id, kind, respawn, yields);
                r.Order(i, ref last, row.Id);
                d.Pickables.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[6]; i++)
            {
                // The destructible kinds are a flag value cast from the zigzag integer; undefined
                // bit patterns are not rejected here.
                string id = r.S(); KbDestructibleKind kinds = (KbDestructibleKind)r.I(); float health = r.F();
                int need = r.I(); IReadOnlyList<string> needs = r.StringList(); KbDropTable drops = r.Table();
                string log = r.S(); string stub = r.S(); string sub = r.S(); string spawn = r.S();
                KbDestructible row = new KbDestructible(id, kinds, health, need, needs, drops, log, stub, sub, spawn);
                r.Order(i, ref last, row.Id);
                d.Destructibles.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[7]; i++)
            {
                string id = r.S(); string token = r.S(); string english = r.S(); string faction = r.S(); string group = r.S();
                bool boss = r.B(); string bossEvent = r.S(); string defeatKey = r.S(); float health = r.F(); bool flying = r.B();
                bool swim = r.B(); bool tameable = r.B(); bool night = r.B(); float damage = r.F();
                // Drops come before DayOnly, matching the write order.
                int attackCount = r.I(); string trophy = r.S(); IReadOnlyList<KbDrop> drops = r.Drops(); bool day = r.B();
                KbCreature row = new KbCreature(
                    id, token, english, faction, group, boss, bossEvent, defeatKey, health, flying, swim, tameable,
                    night, damage, attackCount, trophy, drops, day);
                r.Order(i, ref last, row.Id);
                d.Creatures.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[8]; i++)
            {
                // Biomes and areas are flag values cast from plain integers, with no range check
                // at this level.
                string id = r.S(); string creature = r.S(); KbBiome biomes = (KbBiome)r.I(); KbBiomeArea areas = (KbBiomeArea)r.I();
                float altitudeMinimum = r.F(); float altitudeMaximum = r.F(); float distanceMinimum = r.F(); float distanceMaximum = r.F();
                int groupMinimum = r.I(); int groupMaximum = r.I(); int maximumSpawned = r.I();
                float chance = r.F(); float interval = r.F(); int levelMinimum = r.I(); int levelMaximum = r.I();
                bool night = r.B(); bool day = r.B(); bool forest = r.B(); bool outsideForest = r.B(); bool lava = r.B();
                bool outsideLava = r.B(); string requiredKey = r.S(); IReadOnlyList<string> environments = r.StringList();
                KbSpawn row = new KbSpawn(
                    id, creature, biomes, areas, altitudeMinimum, altitudeMaximum, distanceMinimum, distanceMaximum,
                    groupMinimum, groupMaximum, maximumSpawned, chance, interval, levelMinimum, levelMaximum,
                    night, day, forest, outsideForest, lava, outsideLava, requiredKey, environments);
                r.Order(i, ref last, row.Id);
                d.Spawns.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[9]; i++)
            {
                string id = r.S(); string prefab = r.S(); KbBiome biomes = (KbBiome)r.I(); KbBiomeArea areas = (KbBiomeArea)r.I();
                float zoneMinimum = r.F(); float zoneMaximum = r.F(); float minimum = r.F(); float maximum = r.F();
                float distanceMinimum = r.F(); float distanceMaximum = r.F(); bool forest = r.B();
                KbVegetation row = new KbVegetation(id, prefab, biomes, areas, zoneMinimum, zoneMaximum, minimum, maximum, distanceMinimum, distanceMaximum, forest);
                r.Order(i, ref last, row.Id);
                d.Vegetation.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[10]; i++)
            {
                string id = r.S(); string name = r.S(); string prefab = r.S(); KbBiome biomes = (KbBiome)r.I(); KbBiomeArea areas = (KbBiomeArea)r.I();
                int quantity = r.I(); bool unique = r.B(); string group = r.S(); float altitudeMinimum = r.F(); float altitudeMaximum = r.F();
                float minimum = r.F(); float maximum = r.F(); bool dungeon = r.B(); bool interior = r.B(); string algorithm = r.S();
                string environment = r.S(); int enemyMinimum = r.I(); int enemyMaximum = r.I();
                KbLocation row = new KbLocation(
                    id, name, prefab, biomes, areas, quantity, unique, group, altitudeMinimum, altitudeMaximum, minimum,
                    maximum, dungeon, interior, algorithm, environment, enemyMinimum, enemyMaximum);
                r.Order(i, ref last, row.Id);
                d.Locations.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[11]; i++)
            {
                string id = r.S(); string location = r.S(); string scope = r.S(); KbPartKind kind = (KbPartKind)r.I();
                string reference = r.S(); string name = r.S(); int instances = r.I(); int amountMinimum = r.I();
                int amountMaximum = r.I(); float chance = r.F(); int levelMinimum = r.I(); int levelMaximum = r.I();
                float respawn = r.F(); string global = r.S(); string blocking = r.S();
                IReadOnlyList<string> items = r.StringList(); KbDropTable loot = r.Table();
                KbLocationPart row = new KbLocationPart(
                    id, location, kind, scope, reference, name, instances, amountMinimum, amountMaximum, chance,
                    levelMinimum, levelMaximum, respawn, global, blocking, items, loot);
                r.Order(i, ref last, row.Id);
                d.Parts.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[12]; i++)
            {
                string id = r.S(); string source = r.S(); string sourceName = r.S(); string english = r.S(); string bossItem = r.S();
                int bossItems = r.I(); string bossPrefab = r.S(); string bossTrophy = r.S(); string bossDefeat = r.S();
                string setGlobal = r.S(); bool stands = r.B();
                KbAltar row = new KbAltar(id, source, sourceName, english, bossItem, bossItems, bossPrefab, bossTrophy, bossDefeat, setGlobal, stands);
                r.Order(i, ref last, row.Id);
                d.Altars.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[13]; i++)
            {
                string id = r.S(); string source = r.S(); string prefab = r.S();
                KbLoot row = new KbLoot(id, source, prefab, r.Table());
                r.Order(i, ref last, row.Id);
                d.Loot.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[14]; i++)
            {
                string id = r.S(); string trader = r.S(); string traderEnglish = r.S(); string item = r.S(); int stack = r.I();
                int price = r.I(); string key = r.S();
                // The English trader name goes last to the constructor even though it was read
                // third.
                KbTrade row = new KbTrade(id, trader, item, stack, price, key, traderEnglish);
                r.Order(i, ref last, row.Id);
                d.Trades.Add(row);
            }

            last = "";
            for (int i = 0; i < counts[15]; i++)
            {
                // The biome flags and environment list end each row of the last table, after which
                // Decode checks the final position.
                string id = r.S(); string name = r.S(); KbBiome flags = (KbBiome)r.I(); IReadOnlyList<string> environments = r.StringList();
                KbBiomeInfo row = new KbBiomeInfo(id, name, flags, environments);
                r.Order(i, ref last, row.Id);
                d.Biomes.Add(row);
            }
        }

        /// <summary>
        /// Common target of WriteTables, one method per field kind, so that the string-collecting
        /// pass and the writing pass share one traversal.
        /// </summary>
        private abstract class Sink
        {
            internal abstract void S(string value);
            internal abstract void I(int value);
            internal abstract void F(float value);
            internal abstract void B(bool value);
        }

        /// <summary>
        /// Gathers distinct strings under ordinal comparison and ignores every other field.
        /// </summary>
        private sealed class Collector : Sink
        {
            private readonly HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Null is stored as "", matching BinarySink, which also looks null up as "".
            /// </summary>
            internal override void S(string value) { set.Add(value ?? ""); }
            internal override void I(int value) { }
            internal override void F(float value) { }
            internal override void B(bool value) { }

            internal List<string> Sorted()
            {
                List<string> list = set.ToList();
                // Ordinal sort, the same comparison Decode uses to check the pool's strict order.
                list.Sort(string.CompareOrdinal);
                return list;
            }
        }

        /// <summary>
        /// Writes fields into the payload, turning strings into pool indices.
        /// </summary>
        private sealed class BinarySink : Sink
        {
            private readonly BinaryWriter writer;
            private readonly Dictionary<string, int> index;

            internal BinarySink(BinaryWriter writer, Dictionary<string, int> index)
            {
                this.writer = writer;
                this.index = index;
            }

            /// <summary>
            /// The lookup throws KeyNotFoundException if the string was not seen by Collector, so
            /// both passes must visit identical strings.
            /// </summary>
            internal override void S(string value) { Varint(writer, (uint)index[value ?? ""]); }

            internal override void I(int value)
            {
                // Zigzag maps small negatives to small unsigned values: 0→0, -1→1, 1→2, -2→3. This
                // keeps -1 to a single varint byte instead of five.
                Varint(writer, (uint)((value << 1) ^ (value >> 31)));
            }

            /// <summary>
            /// BinaryWriter writes the float as four little-endian bytes. Reader.F reads it back
            /// with BitConverter and rejects NaN or infinity.
            /// </summary>
            internal override void F(float value) { writer.Write(value); }
            /// <summary>
            /// Booleans are exactly 0 or 1, the only values Reader.B accepts.
            /// </summary>
            internal override void B(bool value) { writer.Write(value ? (byte)1 : (byte)0); }
        }

        /// <summary>
        /// Bounds-checked cursor over the payload. Every read checks against the limit and turns
        /// malformed encodings into InvalidDataException or EndOfStreamException, which Decode
        /// reports as failures.
        /// </summary>
        private sealed class Reader
        {
            private readonly byte[] data;
            /// <summary>
            /// Payload end, exclusive; the trailing digest lies beyond it.
            /// </summary>
            private readonly int limit;
            internal int Position { get; private set; }
            /// <summary>
            /// String pool used by S(). It is empty until Decode assigns the pool.
            /// </summary>
            internal string[] Strings = new string[0];

            internal Reader(byte[] data, int limit)
            {
                this.data = data;
                this.limit = limit;
            }

            /// <summary>
            /// Several length checks compare against this so that a list or string claiming more
            /// elements than bytes is refused early.
            /// </summary>
            internal int Remaining => limit - Position;

            /// <summary>
            /// Throws EndOfStreamException on the first read past the limit.
            /// </summary>
            private byte Byte()
            {
                if (Position >= limit)
                {
                    throw new EndOfStreamException("Knowledge base ends early");
                }

                return data[Position++];
            }

            internal int U16() { return Byte() | (Byte() << 8); }

            /// <summary>
            /// Little-endian 32-bit value. A top byte of 0x80 or above yields a negative int, which
            /// the callers' range checks reject.
            /// </summary>
            internal int Raw32() { return Byte() | (Byte() << 8) | (Byte() << 16) | (Byte() << 24); }

            /// <summary>
            /// Reads at most five bytes and accepts only the canonical encoding. For example, 0xAC
            /// 0x02 yields 44 + (2 &lt;&lt; 7) = 300.
            /// </summary>
            private uint Varint()
            {
                uint value = 0;
                for (int shift = 0; shift < 35; shift += 7)
                {
                    byte b = Byte();
                    // The fifth byte carries bits 28 to 31 only, so its upper four bits must be
                    // clear. A set continuation bit there is also caught, which rules out a sixth
                    // byte.
                    if (shift == 28 && (b & 0xF0) != 0)
                    {
                        throw new InvalidDataException("Varint overflow");
                    }

                    value |= (uint)(b & 0x7F) << shift;
                    if ((b & 0x80) == 0)
                    {
                        // A final zero byte after at least one earlier byte adds nothing, such as
                        // 0x80 0x00 for 0, so it is refused and each value keeps a single
                        // encoding.
                        if (b == 0 && shift > 0)
                        {
                            throw new InvalidDataException("Overlong varint");
                        }

                        return value;
                    }
                }

                throw new InvalidDataException("Varint too long");
            }

            /// <summary>
            /// Reads an inline length-prefixed string. The length has to fit both the given maximum
            /// and the bytes left, and the text must decode as strict UTF-8 with no control
            /// characters.
            /// </summary>
            internal string Direct(int maximumBytes)
            {
                uint length = Varint();
                if (length > maximumBytes || length > Remaining)
                {
                    throw new InvalidDataException("Invalid string length");
                }

                // With throwOnInvalid set, malformed UTF-8 raises DecoderFallbackException instead
                // of being replaced, and IsDataError treats that as bad data.
                string value = new UTF8Encoding(false, true).GetString(data, Position, (int)length);
                Position += (int)length;
                // char.IsControl also rejects tab, newline and other C0 and C1 control characters
                // anywhere in the text.
                foreach (char c in value)
                {
                    if (char.IsControl(c))
                    {
                        throw new InvalidDataException("Control character in a string");
                    }
                }

                return value;
            }

            /// <summary>
            /// The length byte 0 means no identity and returns "". Otherwise it must equal the
            /// expected size, and the bytes come back as lowercase hex, so uppercase input to
            /// Encode decodes as lowercase.
            /// </summary>
            internal string HexBytes(int expected)
            {
                int length = Byte();
                if (length == 0)
                {
                    return "";
                }

                if (length != expected || length > Remaining)
                {
                    throw new InvalidDataException("Invalid identity length");
                }

                StringBuilder sb = new StringBuilder(length * 2);
                for (int i = 0; i < length; i++)
                {
                    sb.Append(Byte().ToString("x2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }

            /// <summary>
            /// Returns a pool entry by varint index; any index at or past the pool size is
            /// rejected.
            /// </summary>
            internal string S()
            {
                uint index = Varint();
                if (index >= Strings.Length)
                {
                    throw new InvalidDataException("String index out of range");
                }

                return Strings[index];
            }

            internal int I()
            {
                uint z = Varint();
                // Reverses zigzag: z = 3 gives (3 >> 1) ^ -1 = 1 ^ -1 = -2, and z = 4 gives 2 ^ 0
                // = 2.
                return (int)(z >> 1) ^ -((int)(z & 1));
            }

            internal float F()
            {
                // The explicit check is needed because BitConverter reads four bytes directly and
                // could otherwise run into the digest beyond the limit.
                if (Remaining < 4)
                {
                    throw new EndOfStreamException("Knowledge base ends early");
                }

                float value = BitConverter.ToSingle(data, Position);
                Position += 4;
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    throw new InvalidDataException("Non-finite number");
                }

                return value;
            }

            internal bool B()
            {
                byte b = Byte();
                // Any byte other than 0 or 1 is refused, so each boolean has exactly one encoding.
                if (b > 1)
                {
                    throw new InvalidDataException("Invalid boolean");
                }

                return b == 1;
            }

            /// <summary>
            /// Count of a nested list. It may not be negative or above the caller's cap, and since
            /// every element takes at least one byte, it may not exceed the bytes left.
            /// </summary>
            internal int Length(int maximum)
            {
                int n = I();
                if (n < 0 || n > maximum || n > Remaining)
                {
                    throw new InvalidDataException("Invalid list length");
                }

                return n;
            }

            internal IReadOnlyList<string> StringList()
            {
                // String lists (tables, needs, items, environments) hold at most 128 entries.
                int n = Length(128);
                List<string> list = new List<string>(n);
                for (int i = 0; i < n; i++) { list.Add(S()); }
                return list;
            }

            internal IReadOnlyList<KbIngredient> Ingredients()
            {
                int n = Length(32);
                List<KbIngredient> list = new List<KbIngredient>(n);
                // Arguments are evaluated left to right, so the item index and the three amounts
                // are read in stream order.
                for (int i = 0; i < n; i++) { list.Add(new KbIngredient(S(), I(), I(), I())); }
                return list;
            }

            internal IReadOnlyList<KbDrop> Drops()
            {
                int n = Length(512);
                List<KbDrop> list = new List<KbDrop>(n);
                // Read order follows the writer: item, min, max, chance, level multiplier,
                // one-per-player.
                for (int i = 0; i < n; i++) { list.Add(new KbDrop(S(), I(), I(), F(), B(), B())); }
                return list;
            }

            internal KbDropTable Table()
            {
                int min = I(), max = I();
                float chance = F();
                bool oneOfEach = B();
                int n = Length(512);
                List<KbDropEntry> entries = new List<KbDropEntry>(n);
                // Entries are read before the empty check, so their bytes are consumed either way.
                for (int i = 0; i < n; i++) { entries.Add(new KbDropEntry(S(), I(), I(), F(), B())); }
                // A table with no entries and all-default fields becomes the shared
                // KbDropTable.Empty, so empty tables decode to one instance.
                if (n == 0 && min == 0 && max == 0 && chance == 0f && !oneOfEach)
                {
                    return KbDropTable.Empty;
                }

                return new KbDropTable(min, max, chance, oneOfEach, entries);
            }

            /// <summary>
            /// Sums in a long so that adding 16 counts cannot overflow. At the per-table maximum,
            /// 16 × 100,000 rows would need 3,200,000 bytes.
            /// </summary>
            internal void Fits(int[] counts)
            {
                long total = 0;
                foreach (int count in counts)
                {
                    total += count;
                }

                // Each row needs at least two bytes.
                if (total * 2L > Remaining)
                {
                    throw new InvalidDataException("Row counts do not fit the file");
                }
            }

            /// <summary>
            /// The first row of each table is not compared. After that, each id must be ordinally
            /// greater than the previous one, so both duplicates and descending ids are refused.
            /// </summary>
            internal void Order(int index, ref string last, string id)
            {
                if (index > 0 && string.CompareOrdinal(last, id) >= 0)
                {
                    throw new InvalidDataException("Table rows are not strictly ascending by id");
                }

                last = id;
            }
        }
    }
}
