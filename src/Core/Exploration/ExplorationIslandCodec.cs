/*
 * Serialises exploration state into a versioned binary blob with a trailing SHA-256 digest, and
 * restores it only for the same mission identity. Encode validates the state, then writes the
 * header, identity, options, counters, position, phase and reason, an optional target, and finally
 * cells, visited cells and findings, with the digest last. TryDecode checks size and digest, reads
 * the same fields in the same order, and rejects noncanonical order, booleans and trailing bytes.
 * It then reruns Validate and turns any parse failure into a false return with a message. Decoded
 * states that are enabled and not stopped are flagged for revalidation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    public static class ExplorationIslandCodec
    {
        /// <summary>
        /// MaximumBytes covers the whole blob, including the 32-byte digest.
        /// </summary>
        public const int SchemaVersion = 1, MaximumBytes = 128 * 1024;
        const uint Magic = 0x4958434c;
        /// <summary>
        /// No byte-order mark, and invalid bytes throw. The decoder exception derives from
        /// ArgumentException, so TryDecode reports it as a failure instead of letting it escape.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(ExplorationIslandState state)
        {
            // Validating first means Encode never writes a state that TryDecode would reject.
            if (state == null) throw new ArgumentNullException("state"); Validate(state);
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed; that disposal
                // flushes the writer before ToArray reads the body.
                using (BinaryWriter w = new BinaryWriter(ms, Utf8, true))
                {
                    // Field order here must match TryDecode exactly. Reordering fields without
                    // changing SchemaVersion would make existing blobs misparse.
                    w.Write(Magic); w.Write(SchemaVersion); w.Write(state.WorldUid); Text(w, state.NpcId, 64); w.Write(state.Commander); Text(w, state.CommandId, 64);
                    // Options are written in constructor parameter order, because TryDecode passes
                    // the reads straight into that constructor.
                    ExplorationIslandOptions o = state.Options; w.Write(o.Enabled); w.Write(o.MaxRadius); w.Write(o.CellMeters); w.Write(o.MaxSeconds); w.Write(o.MaxDistance); w.Write(o.MaxSlopeDegrees); w.Write(o.DangerBufferMeters); w.Write(o.PerceptionMeters); w.Write(o.ReturnReserveSeconds);
                    w.Write(state.BaseX); w.Write(state.BaseY); w.Write(state.BaseZ); w.Write(state.StartTicks); w.Write(state.ClockTicks); w.Write(state.LastPositionTicks); w.Write(state.Revision); w.Write(state.PositionPasses); w.Write(state.AdmittedCells); w.Write(state.RejectedCells); w.Write(state.EvictedCells); w.Write(state.OmittedFindings);
                    w.Write(state.ElapsedSeconds); w.Write(state.DistanceMeters); w.Write(state.X); w.Write(state.Y); w.Write(state.Z); w.Write((byte)state.Phase); w.Write((byte)state.Reason);
                    // The target cell and its tick are written only when HaveTarget is set, and
                    // the decoder reads them only under the same flag.
                    w.Write(state.HaveTarget); if (state.HaveTarget) { Cell(w, state.Target); w.Write(state.TargetIssuedTicks); }
                    // TryDecode rejects cells that are not strictly ascending by X then Z, so this
                    // enumeration must yield that order for the blob to round-trip. The fact's
                    // WorldUid is not stored; the decoder restores it from the mission world.
                    w.Write(state.CellCount); foreach (ExplorationCellFact f in state.CellFacts) { Cell(w, f.Cell); w.Write(f.ObservedTicks); w.Write(f.Height); w.Write(f.SlopeDegrees); w.Write(f.Loaded); w.Write(f.Water); w.Write(f.Danger); w.Write(f.ObservedBiome); }
                    // Visited cells carry the same strictly ascending requirement on decode.
                    w.Write(state.VisitedCount); foreach (ExplorationCell c in state.VisitedCells) Cell(w, c);
                    // Findings must come out in strictly increasing positive PlaceId order, or
                    // decoding fails.
                    w.Write(state.FindingCount); foreach (ExplorationFinding p in state.Findings) { w.Write(p.PlaceId); w.Write((byte)p.Kind); Text(w, p.Detail, 96); w.Write(p.X); w.Write(p.Y); w.Write(p.Z); w.Write(p.ObservedTicks); w.Write(p.NewlyObserved); }
                }
                // The 32 bytes are reserved for the digest, so body plus digest stays within
                // MaximumBytes.
                byte[] body = ms.ToArray(); if (body.Length + 32 > MaximumBytes) throw new InvalidDataException("Exploration state exceeds blob limit");
                // The stream position is at the end of the body, so the digest is appended
                // directly after it.
                using (SHA256 sha = SHA256.Create()) { byte[] digest = sha.ComputeHash(body); ms.Write(digest, 0, digest.Length); }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The caller supplies the expected mission identity. On any failure, state stays null and
        /// the method returns false with the exception message in error.
        /// </summary>
        public static bool TryDecode(byte[] blob, long world, string npc, long commander, string command, out ExplorationIslandState state, out string error)
        {
            state = null; error = "";
            try
            {
                if (blob == null || blob.Length < 200 || blob.Length > MaximumBytes) throw new InvalidDataException("Invalid exploration blob size");
                // Differences are ORed across all 32 bytes before any decision is made, so the
                // comparison does not stop at the first mismatch.
                using (SHA256 sha = SHA256.Create()) { byte[] expected = sha.ComputeHash(blob, 0, blob.Length - 32); int diff = 0; for (int i = 0; i < 32; i++) diff |= expected[i] ^ blob[blob.Length - 32 + i]; if (diff != 0) throw new InvalidDataException("Exploration checksum mismatch"); }
                // The reader covers only the body; the digest bytes are excluded from parsing.
                using (MemoryStream ms = new MemoryStream(blob, 0, blob.Length - 32, false)) using (BinaryReader r = new BinaryReader(ms, Utf8))
                {
                    if (r.ReadUInt32() != Magic || r.ReadInt32() != SchemaVersion) throw new InvalidDataException("Unknown exploration schema; preserve original blob");
                    long savedWorld = r.ReadInt64(); string savedNpc = Text(r, 64); long savedCommander = r.ReadInt64(); string savedCommand = Text(r, 64);
                    // String comparison is ordinal equality, so a blob from another mission, or
                    // from a different command within the same mission, is refused.
                    if (savedWorld != world || savedNpc != npc || savedCommander != commander || savedCommand != command) throw new InvalidDataException("Exploration mission identity mismatch");
                    // C# evaluates arguments left to right, so the reads follow the written order.
                    // The options constructor rechecks every bound and throws ArgumentException on
                    // a bad value.
                    ExplorationIslandOptions o = new ExplorationIslandOptions(Flag(r), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
                    double bx = r.ReadDouble(), by = r.ReadDouble(), bz = r.ReadDouble(); long start = r.ReadInt64(), clock = r.ReadInt64(), last = r.ReadInt64();
                    ExplorationIslandState s = new ExplorationIslandState(o, world, npc, commander, command, bx, by, bz, start);
                    s.ClockTicks = clock; s.LastPositionTicks = last; s.Revision = r.ReadInt64(); s.PositionPasses = r.ReadInt64(); s.AdmittedCells = r.ReadInt64(); s.RejectedCells = r.ReadInt64(); s.EvictedCells = r.ReadInt64(); s.OmittedFindings = r.ReadInt64();
                    s.ElapsedSeconds = r.ReadDouble(); s.DistanceMeters = r.ReadDouble(); s.X = r.ReadDouble(); s.Y = r.ReadDouble(); s.Z = r.ReadDouble();
                    s.Phase = (ExplorationIslandPhase)r.ReadByte(); s.Reason = (ExplorationIslandReason)r.ReadByte(); s.HaveTarget = Flag(r); if (s.HaveTarget) { s.Target = Cell(r); s.TargetIssuedTicks = r.ReadInt64(); }
                    // prev starts at (0,0), but the i > 0 guard skips comparing the first cell
                    // against it.
                    int n = Count(r, ExplorationIslandRules.MaximumCells); ExplorationCell prev = default(ExplorationCell);
                    // Requiring strictly ascending order also rules out duplicates. Each fact's
                    // WorldUid comes from the world parameter because it is not stored.
                    for (int i = 0; i < n; i++) { ExplorationCell c = Cell(r); if (i > 0 && c.CompareTo(prev) <= 0) throw new InvalidDataException("Noncanonical or duplicate cells"); s.Cells.Add(c, new ExplorationCellFact(world, c, r.ReadInt64(), r.ReadDouble(), r.ReadDouble(), Flag(r), Flag(r), Flag(r), r.ReadUInt32())); prev = c; }
                    // prev still holds the last fact cell here, but the first visited cell is
                    // exempt from the comparison.
                    n = Count(r, ExplorationIslandRules.MaximumVisited); for (int i = 0; i < n; i++) { ExplorationCell c = Cell(r); if (i > 0 && c.CompareTo(prev) <= 0) throw new InvalidDataException("Noncanonical visited cells"); s.Visited.Add(c); prev = c; }
                    n = Count(r, ExplorationIslandRules.MaximumFindings); int lastId = 0;
                    // lastId starts at 0, so ids must be positive and strictly increasing.
                    for (int i = 0; i < n; i++) { int id = r.ReadInt32(); if (id <= lastId) throw new InvalidDataException("Noncanonical finding ids"); s.Found.Add(id, new ExplorationFinding(id, (ObservedPlaceKind)r.ReadByte(), Text(r, 96), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadInt64(), Flag(r))); lastId = id; }
                    if (ms.Position != ms.Length) throw new InvalidDataException("Trailing exploration fields");
                    // The revalidation floor is the restored clock, so the state is marked stale
                    // relative to the moment it was saved.
                    Validate(s); s.NeedsRevalidation = s.Options.Enabled && s.Phase != ExplorationIslandPhase.Stopped; s.RevalidationFloorTicks = s.ClockTicks; state = s; return true;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException || ex is OverflowException || ex is InvalidOperationException) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Checks the cross-field invariants: LastPositionTicks lies between start and clock,
        /// evicted cells never exceed admitted ones, and position stays within MaxRadius of the
        /// base horizontally. Enabled must be true exactly when the phase is not Disabled, and a
        /// target may exist only while Active.
        /// </summary>
        static void Validate(ExplorationIslandState s)
        {
            if (!ExplorationIslandRules.Tick(s.ClockTicks) || !ExplorationIslandRules.Tick(s.LastPositionTicks) || s.LastPositionTicks < s.StartTicks || s.ClockTicks < s.LastPositionTicks || s.Revision < 0 || s.PositionPasses < 0 || s.AdmittedCells < 0 || s.RejectedCells < 0 || s.EvictedCells < 0 || s.OmittedFindings < 0 || s.EvictedCells > s.AdmittedCells || !ExplorationIslandRules.Range(s.ElapsedSeconds, 0, s.Options.MaxSeconds) || !ExplorationIslandRules.Range(s.DistanceMeters, 0, s.Options.MaxDistance) || !ExplorationIslandRules.Position(s.X, s.Y, s.Z) || ExplorationIslandRules.Distance(s.X, 0, s.Z, s.BaseX, 0, s.BaseZ) > s.Options.MaxRadius || !Enum.IsDefined(typeof(ExplorationIslandPhase), s.Phase) || !Enum.IsDefined(typeof(ExplorationIslandReason), s.Reason) || s.Options.Enabled == (s.Phase == ExplorationIslandPhase.Disabled) || (s.Phase == ExplorationIslandPhase.Active && s.Reason != ExplorationIslandReason.None) || (s.Phase != ExplorationIslandPhase.Active && s.HaveTarget) || s.CellCount > ExplorationIslandRules.MaximumCells || s.VisitedCount > ExplorationIslandRules.MaximumVisited || s.FindingCount > ExplorationIslandRules.MaximumFindings || s.VisitedCount > s.PositionPasses || s.CellCount > s.AdmittedCells) throw new InvalidDataException("Invalid exploration state bounds");
            // Each phase allows only certain reasons. Disabled and Active allow None. Paused
            // allows threat, hunger, weight, night, no loaded frontier or reload. Every other
            // phase allows only new command, base changed, time or distance budget, memory limit,
            // or cancelled.
            if (!(s.Phase == ExplorationIslandPhase.Disabled || s.Phase == ExplorationIslandPhase.Active ? s.Reason == ExplorationIslandReason.None : s.Phase == ExplorationIslandPhase.Paused ? s.Reason == ExplorationIslandReason.Threat || s.Reason == ExplorationIslandReason.Hunger || s.Reason == ExplorationIslandReason.Weight || s.Reason == ExplorationIslandReason.Night || s.Reason == ExplorationIslandReason.NoLoadedFrontier || s.Reason == ExplorationIslandReason.Reload : s.Reason == ExplorationIslandReason.NewCommand || s.Reason == ExplorationIslandReason.BaseChanged || s.Reason == ExplorationIslandReason.TimeBudget || s.Reason == ExplorationIslandReason.DistanceBudget || s.Reason == ExplorationIslandReason.MemoryLimit || s.Reason == ExplorationIslandReason.Cancelled)) throw new InvalidDataException("Inconsistent exploration progress/reason");
            // Each step between visited cells must cover at least CellMeters minus 4. With 32 m
            // cells and 5 visited cells, distance must be at least 4 × 28 = 112 m, allowing for a
            // 1e-6 tolerance.
            if (s.VisitedCount > 1 && s.DistanceMeters + 1e-6 < (s.VisitedCount - 1) * (s.Options.CellMeters - 4)) throw new InvalidDataException("Inconsistent exploration progress/reason");
            foreach (ExplorationCellFact f in s.Cells.Values) if (!s.ValidFact(f, s.ClockTicks)) throw new InvalidDataException("Invalid exploration cell fact");
            // Cell centres, not corners, are tested against the mission radius.
            foreach (ExplorationCell c in s.Visited) if (!ExplorationIslandRules.Position(s.CenterX(c), 0, s.CenterZ(c)) || ExplorationIslandRules.Distance(s.CenterX(c), 0, s.CenterZ(c), s.BaseX, 0, s.BaseZ) > s.Options.MaxRadius) throw new InvalidDataException("Visited cell outside mission");
            // The target must be a stored cell, issued no earlier than start and no later than the
            // last position.
            if (s.HaveTarget && (!s.Cells.ContainsKey(s.Target) || s.TargetIssuedTicks < s.StartTicks || s.TargetIssuedTicks > s.LastPositionTicks)) throw new InvalidDataException("Invalid exploration target");
            // Findings must be observed strictly after start, must lie within the mission radius,
            // and must pass the place rules.
            foreach (ExplorationFinding f in s.Found.Values) if (f.PlaceId <= 0 || !ObservedPlaceRules.ValidKind(f.Kind) || !ObservedPlaceRules.ValidDetail(f.Detail) || f.Detail.Length > 96 || !ObservedPlaceRules.ValidPosition(f.X, f.Y, f.Z) || f.ObservedTicks <= s.StartTicks || f.ObservedTicks > s.LastPositionTicks || ExplorationIslandRules.Distance(f.X, 0, f.Z, s.BaseX, 0, s.BaseZ) > s.Options.MaxRadius) throw new InvalidDataException("Invalid confirmed exploration finding");
        }
        /// <summary>
        /// Negative counts and counts above the cap both fail before any allocation or loop runs.
        /// </summary>
        static int Count(BinaryReader r, int cap) { int count = r.ReadInt32(); if (count < 0 || count > cap) throw new InvalidDataException("Exploration count exceeds bound"); return count; }
        /// <summary>
        /// BinaryWriter stores bool as a single 0 or 1 byte; any other value is rejected so that
        /// each state has only one encoding.
        /// </summary>
        static bool Flag(BinaryReader r) { byte b = r.ReadByte(); if (b > 1) throw new InvalidDataException("Noncanonical exploration boolean"); return b == 1; }
        static void Cell(BinaryWriter w, ExplorationCell c) { w.Write(c.X); w.Write(c.Z); }
        static ExplorationCell Cell(BinaryReader r) { return new ExplorationCell(r.ReadInt32(), r.ReadInt32()); }
        /// <summary>
        /// The cap is checked in UTF-16 characters before encoding. The length prefix is a plain
        /// Int32 byte count, read back through Count.
        /// </summary>
        static void Text(BinaryWriter w, string text, int cap) { if (text.Length > cap) throw new InvalidDataException("Exploration text too long"); byte[] b = Utf8.GetBytes(text); w.Write(b.Length); w.Write(b); }
        /// <summary>
        /// The byte cap allows up to four UTF-8 bytes per character, so a cap of 64 permits 256
        /// bytes. Remaining length is checked before reading, and the decoded text is checked again
        /// against the character cap.
        /// </summary>
        static string Text(BinaryReader r, int cap) { int n = Count(r, cap * 4); if (n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Truncated exploration text"); string value = Utf8.GetString(r.ReadBytes(n)); if (value.Length > cap) throw new InvalidDataException("Exploration text too long"); return value; }
    }
}
