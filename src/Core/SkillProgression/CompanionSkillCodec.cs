/*
 * Stores a companion's earned skill levels as a binary journal and reads it back. SkillJournal
 * holds the world id, companion id, revision, per-skill progress and verified operation ids, and
 * its Valid property gates both directions. Encode writes the fields in a fixed order and appends
 * a SHA-256 digest of them. TryDecode checks size, digest, schema, counts, trailing bytes,
 * validity, and that the world and companion match the caller's. Only then does it hand back a
 * journal; otherwise it reports a reason and leaves the input bytes untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.SkillProgression
{
    /// <summary>
    /// The NPC's own concrete skill record: identity, sparse levels, and a bounded set of
    /// verified native-raise operations. A missing record means zero earned levels; an
    /// existing but invalid/oversized/foreign record is retained.
    /// </summary>
    public sealed class SkillJournal
    {
        public long WorldUid;
        public string NpcId = "";
        public long Revision;
        public SkillProgress[] Records = Array.Empty<SkillProgress>();
        public string[] VerifiedOperations = Array.Empty<string>();

        /// <summary>
        /// A journal is valid only with all of the following: a non-zero world id, a non-negative
        /// revision, a well-formed id of at most 64 characters, at most 24 records with distinct
        /// skill types, and at most 512 distinct well-formed operation ids. Encode refuses anything
        /// else, and TryDecode discards a decoded journal that fails this check.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (WorldUid == 0 || Revision < 0 || !Text(NpcId, 64) || Records == null ||
                    Records.Length > CompanionSkillRules.MaximumSkills ||
                    VerifiedOperations == null || VerifiedOperations.Length > 512)
                    return false;
                HashSet<int> seen = new HashSet<int>();
                foreach (SkillProgress r in Records)
                    if (!r.Valid || !seen.Add(r.Type)) return false;
                HashSet<string> ops = new HashSet<string>(StringComparer.Ordinal);
                foreach (string o in VerifiedOperations)
                    if (!OperationId(o) || !ops.Add(o)) return false;
                return true;
            }
        }

        /// <summary>
        /// Accepts 1 to max UTF-16 units with no control characters and correctly paired
        /// surrogates. A lone high surrogate at the end, or a low surrogate without a preceding
        /// high one, is rejected, so the text survives strict UTF-8 encoding and decoding.
        /// </summary>
        public static bool Text(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length > max) return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsControl(value[i])) return false;
                if (char.IsHighSurrogate(value[i]))
                {
                    // Steps past the high surrogate to check its partner, so the pair is consumed
                    // as one character.
                    i++;
                    if (i >= value.Length || !char.IsLowSurrogate(value[i])) return false;
                }
                else if (char.IsLowSurrogate(value[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// An id must be exactly 64 lowercase hexadecimal characters. Uppercase letters fail, so
        /// one id cannot appear in two spellings that the ordinal duplicate check would treat as
        /// different.
        /// </summary>
        public static bool OperationId(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
    }

    public static class CompanionSkillCodec
    {
        public const int Schema = 1;
        public const int MaximumBytes = 65536;

        public static byte[] Encode(SkillJournal journal)
        {
            if (journal == null || !journal.Valid) throw new ArgumentException("Invalid actual skill journal");
            byte[] payload;
            using (MemoryStream s = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(s, Encoding.UTF8, true))
            {
                // This field order is what TryDecode reads back: schema, world id, length-prefixed
                // UTF-8 companion id, revision, a one-byte record count with 12 bytes per record,
                // then a two-byte operation count and the length-prefixed ids.
                w.Write(Schema);
                w.Write(journal.WorldUid);
                w.Write(journal.NpcId);
                w.Write(journal.Revision);
                // For a valid journal these checked casts cannot lose data, since Valid limits the
                // counts to 24 and 512. Otherwise they would throw OverflowException.
                w.Write(checked((byte)journal.Records.Length));
                foreach (SkillProgress r in journal.Records)
                {
                    w.Write(r.Type);
                    w.Write(r.Level);
                    w.Write(r.Accumulator);
                }
                w.Write(checked((ushort)journal.VerifiedOperations.Length));
                foreach (string o in journal.VerifiedOperations) w.Write(o);
                w.Flush();
                payload = s.ToArray();
            }
            using (SHA256 h = SHA256.Create())
            {
                // The 32-byte digest of the payload is appended after it. TryDecode recomputes it
                // over everything except the last 32 bytes.
                byte[] digest = h.ComputeHash(payload);
                byte[] result = new byte[payload.Length + digest.Length];
                Buffer.BlockCopy(payload, 0, result, 0, payload.Length);
                Buffer.BlockCopy(digest, 0, result, payload.Length, digest.Length);
                if (result.Length > MaximumBytes) throw new ArgumentException("Unbounded journal");
                return result;
            }
        }

        public static bool TryDecode(byte[] original, long actualWorld, string actualNpc,
            out SkillJournal journal, out string reason)
        {
            journal = null;
            reason = "";
            if (original == null)
            {
                // A null input counts as success with a null journal, so a caller tells a new
                // companion from a decoded one by the journal, not by the return value.
                reason = "Fresh NPC has no skill journal; zero earned levels";
                return true;
            }
            // 57 bytes is the smallest valid journal: 4 schema + 8 world + 2 for a one-character
            // id + 8 revision + 1 record count + 2 operation count = 25, plus the 32-byte digest.
            if (original.Length < 57 || original.Length > MaximumBytes)
            {
                reason = "Existing skill journal empty/truncated/unbounded; original retained";
                return false;
            }
            try
            {
                int payloadLength = original.Length - 32;
                byte[] expected;
                using (SHA256 h = SHA256.Create()) expected = h.ComputeHash(original, 0, payloadLength);
                // Compares all 32 digest bytes by OR-ing their differences instead of stopping at
                // the first mismatch. Any differing byte leaves diff non-zero.
                int diff = 0;
                for (int i = 0; i < 32; i++) diff |= expected[i] ^ original[payloadLength + i];
                if (diff != 0) { reason = "Skill journal digest mismatch; original retained"; return false; }
                using (MemoryStream s = new MemoryStream(original, 0, payloadLength, false))
                using (BinaryReader r = new BinaryReader(s, new UTF8Encoding(false, true), true))
                {
                    if (r.ReadInt32() != Schema) { reason = "Unknown skill schema; original retained"; return false; }
                    SkillJournal j = new SkillJournal { WorldUid = r.ReadInt64(), NpcId = r.ReadString(), Revision = r.ReadInt64() };
                    int record = r.ReadByte();
                    // Counts are bounded before the arrays are allocated, so a damaged count
                    // cannot request more than 24 records or 512 ids.
                    if (record > CompanionSkillRules.MaximumSkills) { reason = "Unbounded skill count; original retained"; return false; }
                    j.Records = new SkillProgress[record];
                    for (int i = 0; i < record; i++) j.Records[i] = new SkillProgress(r.ReadInt32(), r.ReadSingle(), r.ReadSingle());
                    int operation = r.ReadUInt16();
                    if (operation > 512) { reason = "Unbounded verified skill operation count; original retained"; return false; }
                    j.VerifiedOperations = new string[operation];
                    for (int i = 0; i < operation; i++) j.VerifiedOperations[i] = r.ReadString();
                    // Reading must stop exactly at the digest, with no bytes left over. The
                    // journal must also be valid and belong to the expected world and companion,
                    // so a journal from another companion is refused even when its digest is
                    // correct.
                    if (s.Position != payloadLength || !j.Valid || j.WorldUid != actualWorld || j.NpcId != actualNpc)
                    { reason = "Invalid/foreign/extra skill data; original retained"; return false; }
                    journal = j;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException)
            {
                reason = "Invalid skill journal format; original retained";
                return false;
            }
        }
    }
}
