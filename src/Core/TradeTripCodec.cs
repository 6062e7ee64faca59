/*
 * Turns a trade trip record into a binary body followed by its SHA-256 hash, and reads such bytes
 * back under strict checks. Encode validates the record, writes every field in a fixed order with
 * a BinaryWriter, and appends the 32-byte hash. Load checks the length and the hash, then the
 * magic and schema number. It reads the fields back in the same order with capped string lengths
 * and list counts. It requires that the whole body was consumed and that world and npc match the
 * caller's, then runs the same Validate. Nothing in the format labels fields, so the write order
 * in Encode and the read order in Load must stay identical.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class TradeTripCodec
    {
        public const string Key = "lc_tradetrip_v1";
        /// <summary>
        /// Upper bound on the whole encoded array, hash included; Encode and Load both enforce it.
        /// </summary>
        public const int MaximumBytes = 32 * 1024;
        /// <summary>
        /// Magic is the first Int32 of every body. The UTF-8 encoding writes no byte-order mark and
        /// throws on invalid byte sequences, so malformed strings fail the read instead of being
        /// silently replaced.
        /// </summary>
        const int Magic = 0x50525454; static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(TradeTripRecord r)
        {
            // Validation comes first, so an invalid or null record throws before any bytes are
            // produced.
            Validate(r);
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the writer is disposed; disposing
                // flushes the writer, so ToArray below sees every byte.
                using (BinaryWriter w = new BinaryWriter(memory, Utf8, true))
                {
                    // Schema number 1 follows the magic; Load rejects any other value.
                    w.Write(Magic); w.Write(1);
                    // Strings go out length-prefixed in UTF-8, which is the form
                    // BinaryReader.ReadString expects in Text.
                    w.Write(r.World); w.Write(r.Npc); w.Write(r.Id); w.Write(r.Author);
                    w.Write(r.AcceptedUtcTicks); w.Write(r.Revision);
                    w.Write(r.Trader); w.Write(r.Camp); w.Write(r.Item); w.Write(r.Units); w.Write(r.Price); w.Write(r.PackCoins);
                    w.Write(r.CampX); w.Write(r.CampY); w.Write(r.CampZ);
                    w.Write(r.HomeX); w.Write(r.HomeY); w.Write(r.HomeZ);
                    // Phase, Resume and Stop are each narrowed to one byte, and Load casts that
                    // byte back to the enum.
                    w.Write(r.Index); w.Write((byte)r.Phase); w.Write((byte)r.Resume); w.Write((byte)r.Stop);
                    w.Write(r.Detail); w.Write(r.Spent); w.Write(r.Earned);
                    // Each list is preceded by its count so Load knows how many entries to read;
                    // Load accepts 0 to 8 takes and 1 to 16 lines.
                    w.Write(r.Takes.Count);
                    foreach (TradeTripTake take in r.Takes) { w.Write(take.Item); w.Write(take.Need); w.Write(take.Started); w.Write(take.Attempts); }
                    w.Write(r.Lines.Count);
                    foreach (TradeTripLine line in r.Lines)
                    {
                        w.Write((byte)line.Action); w.Write(line.Item); w.Write(line.Amount); w.Write(line.Units); w.Write(line.Coins);
                        w.Write(line.RequestId); w.Write(line.Done); w.Write(line.Attempts); w.Write(line.DoneUnits); w.Write(line.DoneCoins);
                    }
                }
                byte[] body = memory.ToArray();
                // The 32 bytes reserved for the hash count toward the bound. For example, a
                // 32,737-byte body gives 32,769 bytes, which is over 32,768 and throws.
                if (body.Length + 32 > MaximumBytes) throw new InvalidDataException("Trade trip exceeds its bound");
                using (SHA256 sha = SHA256.Create())
                {
                    // The hash covers only the body, and the layout is body first, then hash.
                    byte[] hash = sha.ComputeHash(body), encoded = new byte[body.Length + 32];
                    Buffer.BlockCopy(body, 0, encoded, 0, body.Length); Buffer.BlockCopy(hash, 0, encoded, body.Length, 32);
                    return encoded;
                }
            }
        }

        public static TradeTripRecord Load(byte[] bytes, long world, string npc)
        {
            // Null or empty input means there is no saved trip, and the method returns null
            // instead of throwing.
            if (bytes == null || bytes.Length == 0) return null;
            // Inputs shorter than 64 bytes cannot hold the 32-byte hash plus a body of at least 32
            // bytes, so they are rejected before any hashing.
            if (bytes.Length < 64 || bytes.Length > MaximumBytes) throw new InvalidDataException("Trade trip length");
            byte[] body = new byte[bytes.Length - 32], hash = new byte[32];
            Buffer.BlockCopy(bytes, 0, body, 0, body.Length); Buffer.BlockCopy(bytes, body.Length, hash, 0, 32);
            using (SHA256 sha = SHA256.Create())
            {
                // A hash mismatch throws before any field is parsed, so corrupted or truncated
                // bytes never reach the reader.
                if (!TradeExecutionRules.Same(sha.ComputeHash(body), hash)) throw new InvalidDataException("Trade trip checksum");
            }
            using (MemoryStream memory = new MemoryStream(body, false))
            using (BinaryReader r = new BinaryReader(memory, Utf8))
            {
                // The schema number is read only when the magic matches; either mismatch throws
                // the same error.
                if (r.ReadInt32() != Magic || r.ReadInt32() != 1) throw new InvalidDataException("Trade trip schema");
                // Object initializers run in textual order, so these reads follow Encode's write
                // order exactly. The Text caps reject oversized strings while reading.
                TradeTripRecord value = new TradeTripRecord
                {
                    World = r.ReadInt64(), Npc = Text(r, 128), Id = Text(r, 32), Author = r.ReadInt64(),
                    AcceptedUtcTicks = r.ReadInt64(), Revision = r.ReadInt64(), Trader = Text(r, 32), Camp = Text(r, 128), Item = Text(r, 128),
                    Units = r.ReadInt32(), Price = r.ReadInt32(), PackCoins = r.ReadInt32(), CampX = r.ReadSingle(), CampY = r.ReadSingle(), CampZ = r.ReadSingle(),
                    HomeX = r.ReadSingle(), HomeY = r.ReadSingle(), HomeZ = r.ReadSingle(), Index = r.ReadInt32(), Phase = (TradeTripPhase)r.ReadByte(),
                    Resume = (TradeTripPhase)r.ReadByte(), Stop = (TradeTripStop)r.ReadByte(), Detail = Text(r, 384), Spent = r.ReadInt32(), Earned = r.ReadInt32()
                };
                // The count is bounded before the loop, so a corrupted count cannot drive a long
                // read loop.
                int takes = r.ReadInt32(); if (takes < 0 || takes > 8) throw new InvalidDataException("Trade trip takes");
                for (int i = 0; i < takes; ++i) value.Takes.Add(new TradeTripTake { Item = Text(r,128), Need = r.ReadInt32(), Started = Bool(r), Attempts = r.ReadInt32() });
                int count = r.ReadInt32(); if (count < 1 || count > 16) throw new InvalidDataException("Trade trip lines");
                for (int i = 0; i < count; ++i) value.Lines.Add(new TradeTripLine { Action = (TradeAction)r.ReadByte(), Item = Text(r,128), Amount=r.ReadInt32(), Units=r.ReadInt32(), Coins=r.ReadInt32(), RequestId=Text(r,32), Done=Bool(r), Attempts=r.ReadInt32(), DoneUnits=r.ReadInt32(), DoneCoins=r.ReadInt32() });
                // Trailing bytes after the last line are rejected. So is a record whose world or
                // npc differs from the caller's, with npc compared by ordinal equality.
                if (memory.Position != memory.Length || value.World != world || value.Npc != npc) throw new InvalidDataException("Trade trip identity or framing");
                // Validate adds cross-field rules that the reader does not check, such as Done
                // flags agreeing with Index.
                Validate(value); return value;
            }
        }

        static void Validate(TradeTripRecord r)
        {
            // Validate throws instead of returning false, so Encode and Load both fail loudly.
            // Revision -1 passes because the machine uses it to mean not yet bound to a command
            // revision. Index may equal Lines.Count, meaning every line is finished.
            if (r == null || r.World == 0L || string.IsNullOrEmpty(r.Npc) || r.Npc.Length > 128 || !TradeExecutionRules.Id(r.Id) ||
                r.Author == 0L || r.AcceptedUtcTicks <= 0L || r.Revision < -1L || !TradeExecutionRules.Trader(r.Trader) || r.Camp.Length > 128 ||
                !TradeExecutionRules.Identifier(r.Item) || r.Units < 1 || r.Units > 1000 || r.Price < 1 || r.Price > 100000 || r.PackCoins < 0 || r.PackCoins > 100000 ||
                !TradeTripRules.Finite(r.CampX, r.CampY, r.CampZ) || !TradeTripRules.Finite(r.HomeX, r.HomeY, r.HomeZ) || !KnownPhase(r.Phase) || !KnownPhase(r.Resume) ||
                (byte)r.Stop > 15 || r.Detail == null || r.Detail.Length > 384 || r.Spent < 0 || r.Spent > 100000 || r.Earned < 0 || r.Earned > 1600000 ||
                r.Takes == null || r.Takes.Count > 8 || r.Lines == null || r.Lines.Count < 1 || r.Lines.Count > 16 || r.Index < 0 || r.Index > r.Lines.Count)
                throw new InvalidDataException("Invalid trade trip");
            foreach (TradeTripTake take in r.Takes)
            {
                if (take == null || !TradeExecutionRules.Identifier(take.Item) || take.Need < 1 || take.Need > 100000 || take.Attempts < 0 || take.Attempts > 64)
                    throw new InvalidDataException("Invalid trade trip take");
            }
            for (int i = 0; i < r.Lines.Count; ++i)
            {
                TradeTripLine l = r.Lines[i];
                if (l == null || (l.Action != TradeAction.Buy && l.Action != TradeAction.Sell) || !TradeExecutionRules.Identifier(l.Item) || l.Amount < 1 || l.Amount > 100 ||
                    l.Units < 1 || l.Units > 1000 || l.Coins < 1 || l.Coins > 100000 || (l.RequestId.Length > 0 && !TradeExecutionRules.Id(l.RequestId)) ||
                    l.Attempts < 0 || l.Attempts > 64 || l.DoneUnits < 0 || l.DoneUnits > 1000 || l.DoneCoins < 0 || l.DoneCoins > 100000 || l.Done != i < r.Index || (l.Done && l.RequestId.Length > 0))
                    throw new InvalidDataException("Invalid trade trip line");
            }
            // Every line but the last must be a Sell and the last must be a Buy. For example,
            // Sell, Sell, Buy passes; Buy, Sell throws.
            if (r.Lines[r.Lines.Count - 1].Action != TradeAction.Buy || r.Lines.Take(r.Lines.Count - 1).Any(l => l.Action != TradeAction.Sell))
                throw new InvalidDataException("Invalid trade trip order");
        }

        static string Text(BinaryReader r, int max)
        {
            // The max is counted in UTF-16 characters, and an embedded NUL character is rejected
            // as well.
            string value = r.ReadString(); if (value.Length > max || value.IndexOf('\0') >= 0) throw new InvalidDataException(); return value;
        }

        static bool Bool(BinaryReader r)
        {
            // Only 0 and 1 are accepted; any other byte marks the data as corrupt.
            byte v = r.ReadByte(); if (v > 1) throw new InvalidDataException(); return v == 1;
        }

        /// <summary>
        /// Accepts phase byte values 0 through 8.
        /// </summary>
        internal static bool KnownPhase(TradeTripPhase p) { return (byte)p >= 0 && (byte)p <= 8; }
    }
}
