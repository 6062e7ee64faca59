/*
 * Turns a FindLocationRecord (identity, plan position, search spec and progress snapshot) into a
 * length-bounded byte array and back again. Encode validates the record and writes fixed fields in
 * a set order with BinaryWriter. It writes the searched cell keys as varint deltas through
 * WriteKeys and appends a SHA-256 digest of the body. Decode follows the same order: it checks
 * size and digest, then magic and schema, reads the fields, requires the body to end exactly at
 * the digest, reruns Validate, and only then compares identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Durable binary record for a <see cref="FindLocationEngine"/>. Searched keys
    /// are encoded as unsigned varint deltas from the previous key, starting at zero; a
    /// SHA-256 digest follows the body. Decode is identity-checked and all-or-nothing.</summary>
    public static class FindLocationCodec
    {
        /// <summary>Holds up to 1500 search cells plus up to 600 skips and 400 biome samples.</summary>
        public const string Key = "lc_findloc_v1";
        /// <summary>
        /// Name for a second stored copy; nothing in this class reads or writes it.
        /// </summary>
        public const string BackupKey = "lc_findloc_backup_v1";
        /// <summary>
        /// Written as the first Int32 of every body; Decode reports any other value as Corrupt with
        /// reason "magic".
        /// </summary>
        public const int Magic = 0x4C4E4946;
        /// <summary>
        /// Decode treats a different schema number as Unsupported, not Corrupt, and includes the
        /// number it read in the reason.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// Length of a SHA-256 hash; the digest fills the last 32 bytes of every encoded record.
        /// </summary>
        public const int DigestBytes = 32;
        public const int MinimumBytes = 120;
        /// <summary>
        /// Limit of 24 KiB, checked on the whole output by Encode and on the raw input by Decode.
        /// </summary>
        public const int MaximumBytes = 24 * 1024;
        /// <summary>
        /// Throws instead of returning a status. A null record gives ArgumentNullException, and a
        /// record that fails Validate gives InvalidDataException naming the failed rule, so an
        /// invalid record is never encoded.
        /// </summary>
        public static byte[] Encode(FindLocationRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            string why; if (!Validate(record, out why)) throw new InvalidDataException("Invalid location record: " + why);
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream stays usable after the writer is disposed
                // and flushed, which the digest append below depends on.
                using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    w.Write(Magic); w.Write(Version);
                    w.Write(record.World); w.Write(record.Npc); w.Write(record.Owner);
                    w.Write(record.PlanId); w.Write(record.PhaseIndex); w.Write(record.Generation);
                    FindLocationSpec s = record.Spec;
                    w.Write(s.Location); w.Write(s.Display);
                    // The alias count goes before the aliases; Decode accepts 0 to 8.
                    w.Write(s.Aliases.Count); foreach (string a in s.Aliases) w.Write(a);
                    w.Write((byte)s.PlaceKind); w.Write(s.BiomeMask); w.Write(s.MinCenterDistance); w.Write(s.MaxCenterDistance);
                    w.Write(s.BaseX); w.Write(s.BaseZ); w.Write(s.MaxRadius); w.Write(s.SafeRadius);
                    w.Write(s.FarTravelRight); w.Write(s.MaxSeconds); w.Write(s.MaxPathMeters);
                    w.Write(s.MaxDwells); w.Write(s.CellMeters); w.Write(s.AllowNight);
                    w.Write(s.ReturnAfterFound); w.Write(s.MinimumHealth);
                    FindLocationSnapshot t = record.Snapshot;
                    // Each enum is narrowed to one byte; Decode casts it back and Validate rejects
                    // values that are not defined members.
                    w.Write((byte)t.Stage); w.Write((byte)t.Stop); w.Write((byte)t.Ask);
                    w.Write(t.Elapsed); w.Write(t.DwellElapsed); w.Write(t.PathMeters);
                    w.Write(t.Dwells); w.Write(t.Attempts); w.Write(t.BlockedStreak); w.Write(t.Passes); w.Write(t.NightSeconds);
                    w.Write(t.StartX); w.Write(t.StartY); w.Write(t.StartZ);
                    w.Write(t.TargetX); w.Write(t.TargetZ); w.Write(t.HaveTarget); w.Write(t.TargetCell);
                    w.Write(t.FoundPlaceId); w.Write(t.FoundX); w.Write(t.FoundY); w.Write(t.FoundZ); w.Write(t.FoundGivenByPlayer);
                    w.Write(t.TotalCells);
                    // Validate has already checked that the searched keys are strictly ascending,
                    // so each delta is positive and close neighbours cost one byte.
                    WriteKeys(w, t.Searched);
                    // Skipped and biome entries store a full 8-byte key plus their value, unlike
                    // the delta-coded searched list.
                    w.Write(t.Skipped.Count); foreach (KeyValuePair<long, byte> kv in t.Skipped) { w.Write(kv.Key); w.Write(kv.Value); }
                    w.Write(t.OwnBiomes.Count); foreach (KeyValuePair<long, uint> kv in t.OwnBiomes) { w.Write(kv.Key); w.Write(kv.Value); }
                }
                byte[] body = ms.ToArray();
                // The limit covers body plus digest, matching the check Decode makes on the raw
                // input.
                if (body.Length + DigestBytes > MaximumBytes) throw new InvalidDataException("Location record too large");
                using (SHA256 h = SHA256.Create())
                {
                    byte[] d = h.ComputeHash(body);
                    // The stream position is at the end of the body, so the digest is appended
                    // after it and this second ToArray returns the body followed by the hash.
                    ms.Write(d, 0, d.Length);
                }
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Reports bad input as a FindLocationLoad status instead of throwing an exception. Only Ok
        /// carries a record; Missing, Corrupt, Unsupported and Foreign return null with a short
        /// reason.
        /// </summary>
        public static FindLocationLoad Decode(byte[] bytes, long world, string npc, long owner)
        {
            // A null array means nothing was stored, so it is Missing rather than Corrupt; an
            // array shorter than MinimumBytes counts as Corrupt.
            if (bytes == null) return new FindLocationLoad(FindLoadStatus.Missing, null, "");
            if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) return Bad("size");
            try
            {
                int bodyLength = bytes.Length - DigestBytes;
                using (SHA256 h = SHA256.Create())
                {
                    // Differences are OR-ed over all 32 bytes instead of stopping at the first
                    // mismatch, so every byte is compared; any nonzero result means the body or
                    // the digest changed.
                    byte[] d = h.ComputeHash(bytes, 0, bodyLength); int difference = 0;
                    for (int i = 0; i < DigestBytes; i++) difference |= d[i] ^ bytes[bodyLength + i];
                    if (difference != 0) return Bad("checksum");
                }
                // The reader sees only the body, so the digest bytes are never read as record
                // data.
                using (MemoryStream ms = new MemoryStream(bytes, 0, bodyLength, false))
                using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magic) return Bad("magic");
                    int schema = r.ReadInt32(); if (schema != Version) return new FindLocationLoad(FindLoadStatus.Unsupported, null, "schema " + schema);
                    FindLocationRecord record = new FindLocationRecord();
                    record.World = r.ReadInt64(); record.Npc = r.ReadString(); record.Owner = r.ReadInt64();
                    // Checked here before the rest is read, and again later in Validate.
                    if (record.Npc.Length > 64) return Bad("npc");
                    record.PlanId = r.ReadString(); record.PhaseIndex = r.ReadInt32(); record.Generation = r.ReadInt32();
                    FindLocationSpec s = record.Spec;
                    s.Location = r.ReadString(); s.Display = r.ReadString();
                    int aliases = r.ReadInt32(); if (aliases < 0 || aliases > 8) return Bad("aliases");
                    for (int i = 0; i < aliases; i++) s.Aliases.Add(r.ReadString());
                    s.PlaceKind = (Places.ObservedPlaceKind)r.ReadByte(); s.BiomeMask = r.ReadUInt32();
                    s.MinCenterDistance = r.ReadInt32(); s.MaxCenterDistance = r.ReadInt32();
                    s.BaseX = r.ReadSingle(); s.BaseZ = r.ReadSingle(); s.MaxRadius = r.ReadSingle(); s.SafeRadius = r.ReadSingle();
                    s.FarTravelRight = r.ReadBoolean(); s.MaxSeconds = r.ReadDouble(); s.MaxPathMeters = r.ReadSingle();
                    s.MaxDwells = r.ReadInt32(); s.CellMeters = r.ReadSingle(); s.AllowNight = r.ReadBoolean();
                    s.ReturnAfterFound = r.ReadBoolean(); s.MinimumHealth = r.ReadSingle();
                    FindLocationSnapshot t = record.Snapshot;
                    // Casting an out-of-range byte to an enum does not throw; the Validate call
                    // below catches it.
                    t.Stage = (FindStage)r.ReadByte(); t.Stop = (FindStop)r.ReadByte(); t.Ask = (FindAsk)r.ReadByte();
                    t.Elapsed = r.ReadDouble(); t.DwellElapsed = r.ReadDouble(); t.PathMeters = r.ReadSingle();
                    t.Dwells = r.ReadInt32(); t.Attempts = r.ReadInt32(); t.BlockedStreak = r.ReadInt32(); t.Passes = r.ReadInt32(); t.NightSeconds = r.ReadInt32();
                    t.StartX = r.ReadSingle(); t.StartY = r.ReadSingle(); t.StartZ = r.ReadSingle();
                    t.TargetX = r.ReadSingle(); t.TargetZ = r.ReadSingle(); t.HaveTarget = r.ReadBoolean(); t.TargetCell = r.ReadInt64();
                    t.FoundPlaceId = r.ReadInt32(); t.FoundX = r.ReadSingle(); t.FoundY = r.ReadSingle(); t.FoundZ = r.ReadSingle(); t.FoundGivenByPlayer = r.ReadBoolean();
                    t.TotalCells = r.ReadInt32();
                    // ReadKeys rejects a count above 1500 before its loop starts.
                    if (!ReadKeys(r, t.Searched, 1500)) return Bad("searched");
                    int skipped = r.ReadInt32(); if (skipped < 0 || skipped > 600) return Bad("skipped");
                    for (int i = 0; i < skipped; i++) t.Skipped.Add(new KeyValuePair<long, byte>(r.ReadInt64(), r.ReadByte()));
                    int biomes = r.ReadInt32(); if (biomes < 0 || biomes > 400) return Bad("biomes");
                    for (int i = 0; i < biomes; i++) t.OwnBiomes.Add(new KeyValuePair<long, uint>(r.ReadInt64(), r.ReadUInt32()));
                    // Every byte of the body must be consumed; leftover bytes mean the layout
                    // differs from what Encode writes.
                    if (ms.Position != bodyLength) return Bad("trailing data");
                    string reason; if (!Validate(record, out reason)) return Bad("values: " + reason);
                    // Identity is compared last, so a well-formed record that belongs to another
                    // world, NPC or owner is reported as Foreign rather than Corrupt.
                    if (record.World != world || record.Npc != npc || record.Owner != owner) return new FindLocationLoad(FindLoadStatus.Foreign, null, "identity");
                    return new FindLocationLoad(FindLoadStatus.Ok, record, "");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException || ex is InvalidDataException || ex is FormatException)
            {
                // Input that ends early raises EndOfStreamException, which is an IOException. It
                // is returned as Corrupt with the exception type name as the reason.
                return Bad(ex.GetType().Name);
            }
        }
        private static FindLocationLoad Bad(string reason)
        {
            return new FindLocationLoad(FindLoadStatus.Corrupt, null, reason);
        }
        /// <summary>
        /// Delegates the byte-array comparison to DungeonCodec.Same.
        /// </summary>
        public static bool Same(byte[] a, byte[] b) { return DungeonCodec.Same(a, b); }
        /// <summary>
        /// Encode and Decode both call this, so they enforce the same rules. It returns false at
        /// the first failing rule with a short name in why, and otherwise returns true with why
        /// empty.
        /// </summary>
        public static bool Validate(FindLocationRecord r, out string why)
        {
            why = "";
            if (r.World == 0L || r.Owner == 0L || r.Npc.Length == 0 || r.Npc.Length > 64) { why = "identity"; return false; }
            if (r.PlanId.Length == 0 || r.PlanId.Length > 96 || r.PhaseIndex < 0 || r.PhaseIndex > 64 || r.Generation < 0) { why = "plan"; return false; }
            string specError; if (!r.Spec.Valid(out specError)) { why = "spec " + specError; return false; }
            if (r.Spec.Display.Length > 96) { why = "display"; return false; }
            FindLocationSnapshot s = r.Snapshot;
            if (!Enum.IsDefined(typeof(FindStage), s.Stage) || !Enum.IsDefined(typeof(FindStop), s.Stop) || !Enum.IsDefined(typeof(FindAsk), s.Ask)) { why = "stage"; return false; }
            // Written as a negated conjunction so NaN fails, because every comparison with NaN is
            // false.
            if (!(s.Elapsed >= 0d && s.Elapsed < 1e7 && s.DwellElapsed >= 0d && s.DwellElapsed < 1e7 && s.PathMeters >= 0f && s.PathMeters < 1e8f)) { why = "clocks"; return false; }
            if (s.Dwells < 0 || s.Attempts < 0 || s.BlockedStreak < 0 || s.Passes < 0 || s.NightSeconds < 0 || s.TotalCells < 0 || s.Dwells > 100000 || s.Attempts > 1000000) { why = "counters"; return false; }
            if (!Finite(s.StartX) || !Finite(s.StartY) || !Finite(s.StartZ) || !Finite(s.TargetX) || !Finite(s.TargetZ)) { why = "points"; return false; }
            // The target cell only has to be valid when HaveTarget is set.
            if (s.HaveTarget && !FindLocationEngine.ValidCell(s.TargetCell)) { why = "target"; return false; }
            if (s.Stage == FindStage.Found)
            {
                // A Found stage needs a positive place id, a finite position and a Stop of Found
                // or FoundKnown.
                if (s.FoundPlaceId <= 0 || !Finite(s.FoundX) || !Finite(s.FoundY) || !Finite(s.FoundZ) || (s.Stop != FindStop.Found && s.Stop != FindStop.FoundKnown)) { why = "found"; return false; }
            }
            // An aborted search must record why it stopped.
            if (s.Stage == FindStage.Aborted && s.Stop == FindStop.None) { why = "terminal"; return false; }
            if (s.Searched.Count > 1500 || s.Skipped.Count > 600 || s.OwnBiomes.Count > 400) { why = "lists"; return false; }
            long last = -1L;
            // Because last starts at -1, keys must be non-negative and strictly ascending. This
            // rules out duplicates and keeps every delta in WriteKeys positive.
            foreach (long key in s.Searched) { if (key <= last || !FindLocationEngine.ValidCell(key)) { why = "searched keys"; return false; } last = key; }
            // Skip values must be 1 to 4, and biome values below must be nonzero.
            last = -1L; foreach (KeyValuePair<long, byte> kv in s.Skipped) { if (kv.Key <= last || !FindLocationEngine.ValidCell(kv.Key) || kv.Value == 0 || kv.Value > 4) { why = "skipped keys"; return false; } last = kv.Key; }
            last = -1L; foreach (KeyValuePair<long, uint> kv in s.OwnBiomes) { if (kv.Key <= last || !FindLocationEngine.ValidCell(kv.Key) || kv.Value == 0) { why = "biome keys"; return false; } last = kv.Key; }
            return true;
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Writes the count, then each key minus the previous key (the first minus zero) as a
        /// base-128 varint: 7 bits per byte, low group first, with the high bit set on every byte
        /// but the last. Keys [5, 305] give 0x05, then delta 300 as 0xAC 0x02 (300 &amp; 0x7F = 44,
        /// plus 0x80 = 172; 300 &gt;&gt; 7 = 2).
        /// </summary>
        private static void WriteKeys(BinaryWriter w, List<long> keys)
        {
            w.Write(keys.Count); long previous = 0L;
            foreach (long key in keys)
            {
                // The subtraction is unchecked so it never throws; with ascending non-negative
                // keys the result is the true positive gap.
                ulong delta = unchecked((ulong)(key - previous));
                while (delta >= 0x80UL) { w.Write((byte)(delta | 0x80UL)); delta >>= 7; }
                w.Write((byte)delta); previous = key;
            }
        }
        /// <summary>
        /// Reverses WriteKeys and returns false on a malformed count or key. A stream that ends
        /// early still throws EndOfStreamException, which Decode catches.
        /// </summary>
        private static bool ReadKeys(BinaryReader r, List<long> keys, int maximum)
        {
            int count = r.ReadInt32(); if (count < 0 || count > maximum) return false;
            long previous = 0L;
            for (int i = 0; i < count; i++)
            {
                ulong delta = 0UL; int shift = 0;
                while (true)
                {
                    // A 64-bit value needs at most ten 7-bit groups (shifts 0 to 63), so an
                    // eleventh continuation byte is rejected.
                    if (shift > 63) return false;
                    byte b = r.ReadByte(); delta |= unchecked((ulong)(b & 0x7F)) << shift;
                    if ((b & 0x80) == 0) break; shift += 7;
                }
                // The delta must fit a long, and the checked addition below rejects a running sum
                // that overflows.
                if (delta > (ulong)long.MaxValue) return false;
                long key;
                try { key = checked(previous + unchecked((long)delta)); }
                catch (OverflowException) { return false; }
                // A zero delta after the first key would repeat the previous key.
                if (i > 0 && delta == 0UL) return false;
                keys.Add(key); previous = key;
            }
            return true;
        }
    }
}
