/*
 * Serializes one commander's death ledger into a self-checking byte block and reads it back under
 * strict validation. Encode writes a fixed header, a one-byte incident count and each incident as
 * a length-prefixed block from DeathIncidentCodec, then appends the SHA-256 of everything before
 * it. TryDecode verifies that trailer first, then the header, identity, count, each nested
 * incident and that no bytes are left over. It reports the first failure as a short reason string
 * instead of throwing. The size exception from Encode is what DeathRecorder.Update reacts to by
 * trimming the oldest incident and encoding again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    // Bounded envelope for the per-commander relationship slot. Magic/schema keep an unrelated
    // byte block from becoming death canon; the SHA-256 trailer catches partial writes. The count
    // mirrors the store cap (six archives) and the size cap is the packet limit.
    public static class DeathLedgerCodec
    {
        /// <summary>
        /// Checked right after the digest; a block with any other leading value is refused as
        /// "magic" before its identity fields are read.
        /// </summary>
        public const int Magic = 0x4C44434C;
        public const int Schema = 1;
        /// <summary>
        /// 98,304 bytes counting the 32-byte digest; Encode checks the finished array against it,
        /// and TryDecode refuses larger input before hashing.
        /// </summary>
        public const int MaximumBytes = 12 * 8192;
        const int DigestBytes = 32;

        public static byte[] Encode(DeathLedger ledger)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            byte[] body;
            using (var s = new MemoryStream())
            {
                using (var w = new BinaryWriter(s, Encoding.UTF8, true))
                {
                    w.Write(Magic);
                    w.Write(Schema);
                    w.Write(ledger.WorldUid);
                    w.Write(ledger.Commander);
                    w.Write(ledger.EvictedTotal);
                    // The count is a single byte, and TryDecode rejects any value above six.
                    w.Write((byte)ledger.Count);
                    foreach (var incident in ledger.Incidents)
                    {
                        var inner = DeathIncidentCodec.Encode(incident);
                        // Each incident carries an Int32 length prefix so the reader can bound it
                        // and pass exactly those bytes to DeathIncidentCodec.
                        w.Write(inner.Length);
                        w.Write(inner);
                    }
                }
                body = s.ToArray();
            }
            using (var sha = SHA256.Create())
            {
                var digest = sha.ComputeHash(body);
                var all = new byte[body.Length + DigestBytes];
                Buffer.BlockCopy(body, 0, all, 0, body.Length);
                Buffer.BlockCopy(digest, 0, all, body.Length, DigestBytes);
                // The check runs on the full array after hashing; this InvalidDataException is
                // what DeathRecorder.Update catches to drop the oldest incident and retry.
                if (all.Length > MaximumBytes) throw new InvalidDataException("Death ledger exceeds the packet limit");
                return all;
            }
        }

        public static bool TryDecode(byte[] bytes, long world, long commander, out DeathLedger ledger, out string reason)
        {
            ledger = null;
            reason = "";
            if (bytes == null)
            {
                reason = "absent";
                return false;
            }
            // 40 bytes leaves at least 8 body bytes for magic and schema; a body too short for the
            // remaining fields ends in EndOfStreamException, an IOException, and comes back as
            // "malformed".
            if (bytes.Length < 40 || bytes.Length > MaximumBytes)
            {
                reason = "length";
                return false;
            }
            try
            {
                var body = bytes.Length - DigestBytes;
                using (var sha = SHA256.Create())
                if (!sha.ComputeHash(bytes, 0, body).SequenceEqual(bytes.Skip(body)))
                {
                    reason = "checksum";
                    return false;
                }
                using (var s = new MemoryStream(bytes, 0, body, false))
                using (var r = new BinaryReader(s, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magic) { reason = "magic"; return false; }
                    var schema = r.ReadInt32();
                    if (schema != Schema) { reason = "schema " + schema.ToString(); return false; }
                    var storedWorld = r.ReadInt64();
                    var storedCommander = r.ReadInt64();
                    var evicted = r.ReadInt64();
                    // The stored world and commander must equal the requested ones, and zero is
                    // refused for both even when it matches.
                    if (storedWorld != world || storedCommander != commander || world == 0 || commander == 0)
                    {
                        reason = "identity";
                        return false;
                    }
                    if (evicted < 0) { reason = "evicted"; return false; }
                    var count = r.ReadByte();
                    if (count > 6) { reason = "count"; return false; }
                    var loaded = new DeathLedger(world, commander);
                    loaded.RestoreEvicted(evicted);
                    var ids = new HashSet<string>(StringComparer.Ordinal);
                    for (var i = 0; i < count; i++)
                    {
                        var length = r.ReadInt32();
                        // Limits each nested block to 40..32768 bytes and to what remains of the
                        // body, so a bad prefix cannot reach into the digest.
                        if (length < 40 || length > 4 * 8192 || length > body - s.Position)
                        {
                            reason = "incident length";
                            return false;
                        }
                        var inner = r.ReadBytes(length);
                        DeathIncident incident = null;
                        string innerReason = "length";
                        // innerReason starts as "length" because a short ReadBytes result skips
                        // the inner decoder by short-circuit, and then nothing else sets it.
                        if (inner.Length != length || !DeathIncidentCodec.TryDecode(inner, world, commander, out incident, out innerReason))
                        {
                            reason = "incident " + innerReason;
                            return false;
                        }
                        // Ids are compared ordinally; a second occurrence rejects the whole ledger
                        // rather than keeping one copy.
                        if (!ids.Add(incident.Id))
                        {
                            reason = "duplicate";
                            return false;
                        }
                        loaded.AddRestored(incident);
                    }
                    // Every body byte must be consumed, so extra data after the last incident is
                    // refused.
                    if (s.Position != body) { reason = "trailing"; return false; }
                    ledger = loaded;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException || ex is FormatException || ex is InvalidDataException)
            {
                // Stream, argument, overflow and format errors all collapse into "malformed";
                // other exception types propagate to the caller.
                reason = "malformed";
                return false;
            }
        }
    }
}
