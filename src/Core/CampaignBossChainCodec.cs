/*
 * Turns a BossChainRecord into a binary body followed by the SHA-256 digest of that body, and
 * reads it back. Encode validates, writes the fields in a fixed order with a UTF-8 BinaryWriter,
 * enforces the size cap and appends the digest; it throws on bad input. Decode checks the size and
 * digest, then reads the fields in the same order. It rejects bad list counts and trailing bytes,
 * re-runs Validate, and checks that the record belongs to the requested world, npc and owner.
 * Failures return a status and a short reason instead of throwing. A new field must be written and
 * read at the same position.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Result of Decode; Record is null for every status other than Ok.
    /// </summary>
    public sealed class BossChainLoad
    {
        public BossChainLoad(BossChainLoadStatus status, BossChainRecord record, string reason)
        { Status = status; Record = record; Reason = reason; }
        public BossChainLoadStatus Status { get; }
        public BossChainRecord Record { get; }
        public string Reason { get; }
        public bool Usable { get { return Status == BossChainLoadStatus.Ok; } }
    }
    public static class CampaignBossChainCodec
    {
        public const string Key = "lc_bosschain_v1", BackupKey = "lc_bosschain_backup_v1", LedgerNpc = "ledger";
        /// <summary>
        /// Magic must be the first int32 of every body, and Version the second; DigestBytes is the
        /// SHA-256 length.
        /// </summary>
        public const int Magic = 0x4E484342, Version = 1, DigestBytes = 32;
        /// <summary>
        /// Both bounds apply to body plus digest, so a readable blob has at least 48 body bytes.
        /// </summary>
        public const int MinimumBytes = 80, MaximumBytes = 8 * 1024;
        public static byte[] Encode(BossChainRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            // Encode refuses any record that Decode would later reject as bad values.
            string why; if (!Validate(record, out why)) throw new InvalidDataException("Invalid boss chain record: " + why);
            using (var body = new MemoryStream())
            {
                // leaveOpen is true so disposing the writer flushes without closing body, which is
                // still read by ToArray below.
                using (var w = new BinaryWriter(body, Encoding.UTF8, true))
                {
                    w.Write(Magic); w.Write(Version); w.Write(record.World); w.Write(record.Npc); w.Write(record.Owner);
                    w.Write(record.Target); w.Write(record.Generation); w.Write(record.StartedUtcTicks);
                    // Enums are narrowed to one byte, matching the ReadByte casts in Decode.
                    w.Write((byte)record.State); w.Write((byte)record.Stop); w.Write(record.Total);
                    w.Write((byte)record.JobKind); w.Write(record.JobBoss); w.Write(record.JobSubject); w.Write(record.JobPlanId);
                    w.Write((byte)record.JobPrep); w.Write(record.JobAmount); w.Write(record.JobDeathsSeen); w.Write((byte)record.CancelWhy); w.Write(record.JobBlock);
                    w.Write(record.Counters.Count);
                    // Counters go out as bytes; Validate holds each one to 0..255, so the cast
                    // keeps the value.
                    foreach (var c in record.Counters) { w.Write(c.Boss); w.Write((byte)c.Attempts); w.Write((byte)c.Deaths); w.Write((byte)c.PrepStarted); }
                    w.Write(record.Handled.Count);
                    foreach (var h in record.Handled) { w.Write(h.Key); w.Write(h.Result); }
                }
                var bytes = body.ToArray();
                // Checked before hashing, so a returned blob never exceeds MaximumBytes.
                if (bytes.Length + DigestBytes > MaximumBytes) throw new InvalidDataException("Boss chain record too large");
                using (var sha = SHA256.Create())
                {
                    var digest = sha.ComputeHash(bytes);
                    // The digest is written to the same stream after the body, so the second
                    // ToArray returns body then digest.
                    body.Write(digest, 0, digest.Length);
                }
                return body.ToArray();
            }
        }
        public static BossChainLoad Decode(byte[] bytes, long world, string npc, long owner)
        {
            // Missing tells the caller nothing was stored, as distinct from Corrupt data.
            if (bytes == null) return new BossChainLoad(BossChainLoadStatus.Missing, null, "");
            if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) return Bad("size");
            // A truncated body throws EndOfStreamException, an IOException, which the filter below
            // turns into Corrupt with the exception type name as the reason.
            try
            {
                int bodyLength = bytes.Length - DigestBytes;
                using (var sha = SHA256.Create())
                {
                    var actual = sha.ComputeHash(bytes, 0, bodyLength);
                    int diff = 0;
                    // XORs all 32 byte pairs without stopping early; any differing byte leaves
                    // diff nonzero.
                    for (int i = 0; i < DigestBytes; i++) diff |= actual[i] ^ bytes[bodyLength + i];
                    if (diff != 0) return Bad("checksum");
                }
                // The reader is limited to the body, so the digest bytes are never parsed as
                // fields.
                using (var input = new MemoryStream(bytes, 0, bodyLength, false))
                using (var r = new BinaryReader(input, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magic) return Bad("magic");
                    int schema = r.ReadInt32();
                    // A readable blob with another schema number is reported as Unsupported rather
                    // than Corrupt.
                    if (schema != Version) return new BossChainLoad(BossChainLoadStatus.Unsupported, null, "schema " + schema);
                    var record = new BossChainRecord { World = r.ReadInt64(), Npc = r.ReadString(), Owner = r.ReadInt64() };
                    if (record.Npc.Length > 64) return Bad("npc");
                    record.Target = r.ReadString();
                    record.Generation = r.ReadInt32(); record.StartedUtcTicks = r.ReadInt64();
                    record.State = (BossChainRunState)r.ReadByte(); record.Stop = (BossChainStop)r.ReadByte(); record.Total = r.ReadInt32();
                    record.JobKind = (BossChainJobKind)r.ReadByte(); record.JobBoss = r.ReadString();
                    record.JobSubject = r.ReadString(); record.JobPlanId = r.ReadString();
                    record.JobPrep = (BossChainPrepKind)r.ReadByte(); record.JobAmount = r.ReadInt32();
                    record.JobDeathsSeen = r.ReadInt32(); record.CancelWhy = (BossChainCancelWhy)r.ReadByte(); record.JobBlock = r.ReadByte();
                    int count = r.ReadInt32();
                    // The count is bounded before the loop, so a damaged count cannot drive a long
                    // read.
                    if (count < 0 || count > BossChainRecord.MaximumCounters) return Bad("counters");
                    for (int i = 0; i < count; i++) record.Counters.Add(new BossChainCounters
                    { Boss = r.ReadString(), Attempts = r.ReadByte(), Deaths = r.ReadByte(), PrepStarted = r.ReadByte() });
                    int handled = r.ReadInt32();
                    if (handled < 0 || handled > BossChainRecord.MaximumHandled) return Bad("handled");
                    for (int i = 0; i < handled; i++) record.Handled.Add(new BossChainHandled { Key = r.ReadString(), Result = r.ReadByte() });
                    // Every body byte must be consumed; extra bytes after Handled mean the layout
                    // does not match.
                    if (input.Position != bodyLength) return Bad("trailing data");
                    string why; if (!Validate(record, out why)) return Bad("values: " + why);
                    // Identity is checked after integrity, so a sound record belonging to another
                    // world, npc or owner is Foreign, not Corrupt.
                    if (record.World != world || record.Npc != npc || record.Owner != owner) return new BossChainLoad(BossChainLoadStatus.Foreign, null, "identity");
                    return new BossChainLoad(BossChainLoadStatus.Ok, record, "");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException ||
                                       ex is InvalidDataException || ex is FormatException) { return Bad(ex.GetType().Name); }
        }
        static BossChainLoad Bad(string reason) { return new BossChainLoad(BossChainLoadStatus.Corrupt, null, reason); }
        public static bool Same(byte[] a, byte[] b) { return DungeonCodec.Same(a, b); }
        /// <summary>
        /// Accepts only printable ASCII from space to tilde; an empty string passes.
        /// </summary>
        static bool Plain(string text) { foreach (char c in text) if (c < ' ' || c > '~') return false; return true; }
        /// <summary>
        /// Checks run in order and the first failure sets why, for example "stop" or "handled
        /// twice".
        /// </summary>
        public static bool Validate(BossChainRecord r, out string why)
        {
            why = "";
            // World and owner must be nonzero and the npc name 1 to 64 characters.
            if (r.World == 0 || r.Owner == 0 || r.Npc.Length == 0 || r.Npc.Length > 64) { why = "identity"; return false; }
            if (BossChainDriver.ById(r.Target) == null) { why = "target"; return false; }
            if (r.Generation < 0 || r.StartedUtcTicks < 0 || r.Total < 1 || r.Total > 16) { why = "numbers"; return false; }
            if (r.State != BossChainRunState.Running && r.State != BossChainRunState.Paused && r.State != BossChainRunState.Done && r.State != BossChainRunState.Cancelled) { why = "state"; return false; }
            // Paused exactly when Stop is set: Running with a Stop fails, and so does Paused with
            // None.
            if (!Enum.IsDefined(typeof(BossChainStop), r.Stop) || ((r.State == BossChainRunState.Paused) != (r.Stop != BossChainStop.None))) { why = "stop"; return false; }
            if (!Enum.IsDefined(typeof(BossChainJobKind), r.JobKind) || !Enum.IsDefined(typeof(BossChainPrepKind), r.JobPrep) ||
                !Enum.IsDefined(typeof(BossChainCancelWhy), r.CancelWhy)) { why = "job enums"; return false; }
            if (r.JobBoss.Length > 96 || r.JobSubject.Length > 96 || r.JobPlanId.Length > 96 || !Plain(r.JobBoss) ||
                !Plain(r.JobSubject) || !Plain(r.JobPlanId) || !Plain(r.Target)) { why = "job text"; return false; }
            if (r.JobAmount < 0 || r.JobAmount > 100000 || r.JobDeathsSeen < 0 || r.JobDeathsSeen > 255) { why = "job numbers"; return false; }
            // With no job, every job field must be as ClearJob leaves it.
            if (r.JobKind == BossChainJobKind.None)
            {
                if (r.JobBoss.Length != 0 || r.JobSubject.Length != 0 || r.JobPlanId.Length != 0 || r.JobPrep != BossChainPrepKind.None ||
                    r.CancelWhy != BossChainCancelWhy.None || r.JobAmount != 0 || r.JobDeathsSeen != 0 || r.JobBlock != 0) { why = "empty job"; return false; }
            }
            else
            {
                if (BossChainDriver.ById(r.JobBoss) == null || r.JobPlanId.Length == 0 || r.JobSubject.Length == 0) { why = "job"; return false; }
                // A Prep job must name a prep kind, and any other job kind must not.
                if ((r.JobKind == BossChainJobKind.Prep) != (r.JobPrep != BossChainPrepKind.None)) { why = "job prep"; return false; }
            }
            if (r.Counters.Count > 16 || r.Handled.Count > 48) { why = "lists"; return false; }
            for (int i = 0; i < r.Counters.Count; i++)
            {
                var c = r.Counters[i];
                if (BossChainDriver.ById(c.Boss) == null || c.Attempts < 0 || c.Attempts > 255 || c.Deaths < 0 || c.Deaths > 255 ||
                    c.PrepStarted < 0 || c.PrepStarted > 255) { why = "counter"; return false; }
                // Boss names must be unique by ordinal comparison; checked against each earlier
                // entry.
                for (int j = 0; j < i; j++) if (string.Equals(r.Counters[j].Boss, c.Boss, StringComparison.Ordinal)) { why = "counter twice"; return false; }
            }
            for (int i = 0; i < r.Handled.Count; i++)
            {
                var h = r.Handled[i];
                // A key needs at least 3 characters and a '/' that is not first, and its result
                // must be 0 or 1. So "a/b" passes, while "/ab" and "abc" fail.
                if (h.Key.Length < 3 || h.Key.Length > BossChainRecord.MaximumKey || !Plain(h.Key) || h.Key.IndexOf('/') <= 0 || h.Result > 1) { why = "handled"; return false; }
                for (int j = 0; j < i; j++) if (string.Equals(r.Handled[j].Key, h.Key, StringComparison.Ordinal)) { why = "handled twice"; return false; }
            }
            return true;
        }
    }
}
