/*
 * Turns a DungeonRecord into a bounded byte array and back. Encode validates the record, writes
 * every spec and snapshot field in a fixed order with BinaryWriter, and appends a SHA-256 digest
 * of that body. Decode checks size and digest, reads the same fields in the same order with
 * BinaryReader, validates the values, and finally matches world, npc and owner against the
 * caller's identity. Both sides share Validate and the list caps, and Decode reports damaged input
 * as a status instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Durable binary record of an interrupted dungeon errand (<see cref="DungeonRecord"/>): the
    /// spec and the snapshot, followed by a SHA-256 digest of the body. Decode checks size,
    /// digest, magic, schema, values and identity, in that order, and is all-or-nothing.
    /// </summary>
    public static class DungeonCodec
    {
        public const string Key = "lc_dungeon_v1";
        /// <summary>
        /// First field of every body; Decode returns Corrupt when the stored value differs.
        /// </summary>
        public const int Magic = 0x4E474E44;
        /// <summary>
        /// Written after Magic; any other stored value makes Decode return Unsupported, not
        /// Corrupt.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// Length of a SHA-256 digest, stored as the last bytes of every encoded array.
        /// </summary>
        public const int DigestBytes = 32;
        /// <summary>
        /// Decode rejects shorter arrays as Corrupt before hashing; this is the 32-byte digest plus
        /// 32 body bytes.
        /// </summary>
        public const int MinimumBytes = 64;
        /// <summary>
        /// Upper bound on the whole array, digest included: 32768 bytes.
        /// </summary>
        public const int MaximumBytes = 32 * 1024;
        /// <summary>
        /// Cap on each string list in the spec, checked both by Validate and by ReadStrings.
        /// </summary>
        public const int MaximumList = 64;
        /// <summary>
        /// Caps on the snapshot's Visited and Handled lists, applied both by Validate and while
        /// reading.
        /// </summary>
        public const int MaximumVisited = 1024;
        public const int MaximumHandled = 160;

        /// <summary>Field order here must match Decode exactly; a layout change needs a new Version.</summary>
        public static byte[] Encode(DungeonRecord record)
        {
            // Throws rather than returning a status, so callers must pass a valid record; Validate
            // runs before any byte is written.
            if (record == null) throw new ArgumentNullException("record");
            string why;
            if (!Validate(record, out why)) throw new InvalidDataException("Invalid dungeon record: " + why);
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so disposing the writer flushes it without closing ms, which
                // must stay open for the digest to be appended below.
                using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    // Strings go out length-prefixed as UTF-8, and enums at the widths cast here:
                    // Stage and Stop as one byte each, Tactics as four.
                    w.Write(Magic); w.Write(Version);
                    w.Write(record.World); w.Write(record.Npc); w.Write(record.Owner);
                    w.Write(record.PlanId); w.Write(record.PhaseIndex); w.Write(record.Generation);
                    DungeonSpec s = record.Spec;
                    // Each list is written as an int count followed by its items.
                    w.Write(s.Location); w.Write(s.Display); WriteStrings(w, s.Aliases);
                    w.Write(s.Item); w.Write(s.Needed); WriteStrings(w, s.Extras); w.Write(s.Sweep);
                    WriteStrings(w, s.Sources.Containers); WriteStrings(w, s.Sources.Pickables);
                    WriteStrings(w, s.Sources.Creatures); w.Write(s.Sources.AnyContainer);
                    WritePoint(w, s.Entrance); WritePoint(w, s.Base);
                    // Decode reads MaxSeconds and MaxInteriorSeconds as doubles and the fields
                    // around them as floats or ints, so no field type here can change without a
                    // new Version.
                    w.Write(s.EnterHealth); w.Write(s.EnterStamina); w.Write(s.RetreatHealth); w.Write(s.MaximumWeight);
                    w.Write(s.MinimumFreeSlots); w.Write(s.MaxSeconds); w.Write(s.MaxInteriorSeconds);
                    w.Write(s.MaxInteriorMeters); w.Write(s.MaxReentries); w.Write(s.MaxContainers);
                    w.Write(s.RiskCeiling); w.Write(s.AllowNightApproach); w.Write((int)s.Tactics);
                    DungeonSnapshot t = record.Snapshot;
                    w.Write((byte)t.Stage); w.Write((byte)t.Stop);
                    w.Write(t.Elapsed); w.Write(t.InteriorElapsed); w.Write(t.HoldElapsed);
                    w.Write(t.InteriorMeters); w.Write(t.OutsideMeters);
                    w.Write(t.StuckEvents); w.Write(t.DamageEvents); w.Write(t.ContainersOpened); w.Write(t.TargetSwitches);
                    w.Write(t.DoorFailures); w.Write(t.ExitAttempts); w.Write(t.CrossAttempts); w.Write(t.Discovered);
                    w.Write(t.Unverified); w.Write(t.DamageTotal); w.Write(t.RetreatLatched);
                    WritePoint(w, t.Entry); WritePoint(w, t.ExitOutside);
                    w.Write(t.Baseline); w.Write(t.Credited); w.Write(t.Lost); w.Write(t.Unexplained);
                    w.Write(t.BaseDone); w.Write(t.Amount); w.Write(t.CrossingToken);
                    // Visited and Handled go last, each as a count followed by eight-byte values.
                    WriteLongs(w, t.Visited); WriteLongs(w, t.Handled);
                }
                // body is a copy of what was written so far, and the stream position stays at its
                // end, so the digest write below appends; a 32740-byte body would total 32772
                // bytes and throw.
                byte[] body = ms.ToArray();
                // The limit counts the digest too, so any record written here passes Decode's
                // size check.
                if (body.Length + DigestBytes > MaximumBytes) throw new InvalidDataException("Dungeon record too large");
                using (SHA256 h = SHA256.Create())
                {
                    // The digest covers only the body and sits after it, so Decode finds it in the
                    // last 32 bytes.
                    byte[] d = h.ComputeHash(body);
                    ms.Write(d, 0, d.Length);
                }
                // The result is the body followed by its digest in one array.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// For damaged bytes that raise the exception kinds caught below, every failure comes back
        /// as a DungeonLoad with a null record and a short reason; only an Ok status carries the
        /// record.
        /// </summary>
        public static DungeonLoad Decode(byte[] bytes, long world, string npc, long owner)
        {
            // Nothing stored is Missing, kept apart from Corrupt.
            if (bytes == null) return new DungeonLoad(DungeonLoadStatus.Missing, null, "");
            // Both ends are inclusive, so arrays of exactly 64 and exactly 32768 bytes pass this
            // check.
            if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) return Bad("size");
            try
            {
                // The last DigestBytes bytes hold the stored digest, and everything before them is
                // the body.
                int bodyLength = bytes.Length - DigestBytes;
                using (SHA256 h = SHA256.Create())
                {
                    byte[] d = h.ComputeHash(bytes, 0, bodyLength);
                    // Differences are OR-ed over all 32 bytes instead of stopping at the first
                    // mismatch; any changed byte leaves difference nonzero.
                    int difference = 0;
                    for (int i = 0; i < DigestBytes; i++) difference |= d[i] ^ bytes[bodyLength + i];
                    if (difference != 0) return Bad("checksum");
                }
                // The stream covers only the body and is read-only, so a read past the body throws
                // EndOfStreamException, an IOException caught below, instead of reading digest
                // bytes as fields.
                using (MemoryStream ms = new MemoryStream(bytes, 0, bodyLength, false))
                using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magic) return Bad("magic");
                    int schema = r.ReadInt32();
                    // A different schema returns Unsupported with the number in the reason, so
                    // schema 2 gives the reason schema 2, kept apart from Corrupt.
                    if (schema != Version) return new DungeonLoad(DungeonLoadStatus.Unsupported, null, "schema " + schema);
                    // Fields are filled into the Spec and Snapshot objects the new record already
                    // holds, in exactly the order Encode wrote them.
                    DungeonRecord record = new DungeonRecord();
                    record.World = r.ReadInt64(); record.Npc = r.ReadString(); record.Owner = r.ReadInt64();
                    record.PlanId = r.ReadString(); record.PhaseIndex = r.ReadInt32(); record.Generation = r.ReadInt32();
                    DungeonSpec s = record.Spec;
                    s.Location = r.ReadString(); s.Display = r.ReadString();
                    // ReadStrings rejects a count outside 0 to 64 before reading any item.
                    if (!ReadStrings(r, s.Aliases)) return Bad("aliases");
                    s.Item = r.ReadString(); s.Needed = r.ReadInt32();
                    if (!ReadStrings(r, s.Extras)) return Bad("extras");
                    s.Sweep = r.ReadBoolean();
                    if (!ReadStrings(r, s.Sources.Containers) || !ReadStrings(r, s.Sources.Pickables)
                        || !ReadStrings(r, s.Sources.Creatures)) return Bad("sources");
                    s.Sources.AnyContainer = r.ReadBoolean();
                    s.Entrance = ReadPoint(r); s.Base = ReadPoint(r);
                    s.EnterHealth = r.ReadSingle(); s.EnterStamina = r.ReadSingle(); s.RetreatHealth = r.ReadSingle(); s.MaximumWeight = r.ReadSingle();
                    s.MinimumFreeSlots = r.ReadInt32(); s.MaxSeconds = r.ReadDouble(); s.MaxInteriorSeconds = r.ReadDouble();
                    s.MaxInteriorMeters = r.ReadSingle(); s.MaxReentries = r.ReadInt32(); s.MaxContainers = r.ReadInt32();
                    s.RiskCeiling = r.ReadInt32(); s.AllowNightApproach = r.ReadBoolean(); s.Tactics = (DungeonTactic)r.ReadInt32();
                    DungeonSnapshot t = record.Snapshot;
                    // Bytes may cast to undefined enum values; Validate rejects them below.
                    t.Stage = (DungeonStage)r.ReadByte(); t.Stop = (DungeonStop)r.ReadByte();
                    t.Elapsed = r.ReadDouble(); t.InteriorElapsed = r.ReadDouble(); t.HoldElapsed = r.ReadDouble();
                    t.InteriorMeters = r.ReadSingle(); t.OutsideMeters = r.ReadSingle();
                    t.StuckEvents = r.ReadInt32(); t.DamageEvents = r.ReadInt32(); t.ContainersOpened = r.ReadInt32(); t.TargetSwitches = r.ReadInt32();
                    t.DoorFailures = r.ReadInt32(); t.ExitAttempts = r.ReadInt32(); t.CrossAttempts = r.ReadInt32(); t.Discovered = r.ReadInt32();
                    t.Unverified = r.ReadInt32(); t.DamageTotal = r.ReadSingle(); t.RetreatLatched = r.ReadBoolean();
                    t.Entry = ReadPoint(r); t.ExitOutside = ReadPoint(r);
                    t.Baseline = r.ReadInt32(); t.Credited = r.ReadInt32(); t.Lost = r.ReadInt32(); t.Unexplained = r.ReadInt32();
                    t.BaseDone = r.ReadInt32(); t.Amount = r.ReadInt32(); t.CrossingToken = r.ReadInt64();
                    if (!ReadLongs(r, t.Visited, MaximumVisited)) return Bad("visited");
                    if (!ReadLongs(r, t.Handled, MaximumHandled)) return Bad("handled");
                    // Every body byte must be consumed: a body with extra bytes after Handled is
                    // Corrupt even though its digest matched.
                    if (ms.Position != bodyLength) return Bad("trailing data");
                    // Values are checked before identity, so a damaged record reads Corrupt
                    // rather than Foreign.
                    string reason;
                    if (!Validate(record, out reason)) return Bad("values: " + reason);
                    // A mismatch returns Foreign without the record, so a caller never receives
                    // another world's, companion's or owner's errand.
                    if (record.World != world || record.Npc != npc || record.Owner != owner)
                        return new DungeonLoad(DungeonLoadStatus.Foreign, null, "identity");
                    return new DungeonLoad(DungeonLoadStatus.Ok, record, "");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException || ex is InvalidDataException || ex is FormatException)
            {
                // Only the exception kinds in the filter become Corrupt, with the exception's type
                // name as the reason, such as EndOfStreamException for a truncated field; any
                // other exception propagates to the caller.
                return Bad(ex.GetType().Name);
            }
        }

        /// <summary>Byte-for-byte equality; two nulls are the same, a null and an array are not.</summary>
        public static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Shared by Encode, which throws on failure, and Decode, which reports Corrupt; why names
        /// the first failing group, and r must be non-null because its fields are read at once.
        /// </summary>
        public static bool Validate(DungeonRecord r, out string why)
        {
            why = "";
            // World and Owner must be nonzero, and Npc must be 1 to 64 characters.
            if (r.World == 0L || r.Owner == 0L || string.IsNullOrEmpty(r.Npc) || r.Npc.Length > 64) { why = "identity"; return false; }
            // PlanId must be 1 to 96 characters, PhaseIndex 0 to 64 inclusive, and Generation not
            // negative.
            if (string.IsNullOrEmpty(r.PlanId) || r.PlanId.Length > 96 || r.PhaseIndex < 0 || r.PhaseIndex > 64 || r.Generation < 0) { why = "plan"; return false; }
            if (r.Spec == null || r.Snapshot == null) { why = "parts"; return false; }
            string specError;
            // The spec checks its own fields, and its message is prefixed with spec in why.
            if (!r.Spec.Valid(out specError)) { why = "spec " + specError; return false; }
            if (r.Spec.Aliases.Count > MaximumList || r.Spec.Extras.Count > MaximumList || r.Spec.Sources.Containers.Count > MaximumList
                || r.Spec.Sources.Pickables.Count > MaximumList || r.Spec.Sources.Creatures.Count > MaximumList) { why = "lists"; return false; }
            DungeonSnapshot t = r.Snapshot;
            // Stage and Stop may not exceed their last accepted members, which rejects undefined
            // values cast from stored bytes.
            if ((int)t.Stage > (int)DungeonStage.Aborted || (int)t.Stop > (int)DungeonStop.InvalidSpec) { why = "enum"; return false; }
            // Durations, distances and damage must be finite and non-negative; float fields widen
            // to double here, keeping NaN and infinity.
            if (!Finite(t.Elapsed) || t.Elapsed < 0 || !Finite(t.InteriorElapsed) || t.InteriorElapsed < 0 || !Finite(t.HoldElapsed) || t.HoldElapsed < 0
                || !Finite(t.InteriorMeters) || t.InteriorMeters < 0 || !Finite(t.OutsideMeters) || t.OutsideMeters < 0
                || !Finite(t.DamageTotal) || t.DamageTotal < 0) { why = "clocks"; return false; }
            if (t.StuckEvents < 0 || t.DamageEvents < 0 || t.ContainersOpened < 0 || t.TargetSwitches < 0 || t.DoorFailures < 0
                || t.ExitAttempts < 0 || t.CrossAttempts < 0 || t.Discovered < 0 || t.Unverified < 0
                || t.Baseline < 0 || t.Credited < 0 || t.Lost < 0 || t.Unexplained < 0 || t.BaseDone < 0 || t.Amount < 0) { why = "counters"; return false; }
            // Visited may hold at most 1024 entries and Handled at most 160, the same caps
            // ReadLongs applies while decoding.
            if (t.Visited == null || t.Handled == null || t.Visited.Count > MaximumVisited || t.Handled.Count > MaximumHandled) { why = "cells"; return false; }
            return true;
        }

        /// <summary>
        /// Serves both double and float fields through implicit widening.
        /// </summary>
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        /// <summary>
        /// Every decode failure other than no data, another schema or another identity ends here as
        /// Corrupt with no record.
        /// </summary>
        private static DungeonLoad Bad(string reason) { return new DungeonLoad(DungeonLoadStatus.Corrupt, null, reason); }

        /// <summary>
        /// Three floats in X, Y, Z order, which ReadPoint must read back in the same order.
        /// </summary>
        private static void WritePoint(BinaryWriter w, DungeonPoint p) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
        private static DungeonPoint ReadPoint(BinaryReader r) { return new DungeonPoint(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// Null items are written as empty strings, so they read back as empty, not null.
        /// </summary>
        private static void WriteStrings(BinaryWriter w, List<string> list)
        {
            w.Write(list.Count);
            foreach (string s in list) w.Write(s ?? "");
        }

        /// <summary>The count is bounded before the loop, so a damaged count cannot drive a long read.</summary>
        private static bool ReadStrings(BinaryReader r, List<string> into)
        {
            // A damaged count of 1000 fails here and returns false, which the caller turns into
            // Corrupt.
            int n = r.ReadInt32();
            if (n < 0 || n > MaximumList) return false;
            // Clears first, so reading replaces whatever the list held rather than appending to
            // it.
            into.Clear();
            for (int i = 0; i < n; i++) into.Add(r.ReadString());
            return true;
        }

        private static void WriteLongs(BinaryWriter w, List<long> list)
        {
            w.Write(list.Count);
            foreach (long v in list) w.Write(v);
        }

        private static bool ReadLongs(BinaryReader r, List<long> into, int maximum)
        {
            int n = r.ReadInt32();
            // maximum differs per list: 1024 for Visited and 160 for Handled.
            if (n < 0 || n > maximum) return false;
            into.Clear();
            for (int i = 0; i < n; i++) into.Add(r.ReadInt64());
            return true;
        }
    }
}
