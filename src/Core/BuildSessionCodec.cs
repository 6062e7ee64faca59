/*
 * Turns a build session into a checksummed byte blob and back, and keeps two small timers that
 * decide how long a blocked build waits before it gives up or tries again. Encode validates the
 * session and picks schema 1 or the extended schema 2. It writes the fields in a fixed order, with
 * pieces pointing into a shared prefab table, and appends a SHA-256 of the body. TryDecode checks
 * size and checksum first and reads the same order back with per-field limits. It then insists the
 * body is fully consumed and belongs to the caller's world, companion and commander, and runs the
 * same Validate the encoder ran. StructureSiteWatch times one obstructed site per session and
 * piece, while StructureRecheck rate-limits scans and spaces automatic resumes with a doubling
 * backoff that restarts on a new session or on progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Holds no state; every call works only on its arguments.
    /// </summary>
    public static class BuildSessionCodec
    {
        /// <summary>
        /// Written first and checked first on read, so a blob that starts with anything else is
        /// refused before any field is parsed.
        /// </summary>
        private const int Magic = 0x52545342;
        /// <summary>
        /// The result is the body followed by its 32-byte SHA-256. The field order here must match
        /// TryDecode exactly, since fixed-size fields carry no tags or lengths.
        /// </summary>
        public static byte[] Encode(BuildSession s)
        {
            // An invalid session is rejected before anything is written; TryDecode runs the same
            // check on what it reads.
            Validate(s);
            using var o = new MemoryStream();
            // Prefab names in order of first appearance, compared by ordinal; each piece is later
            // stored as its index into this table instead of repeating the name.
            var prefabs = s.Pieces.Select(p => p.Prefab).Distinct(StringComparer.Ordinal).ToList();
            // Indices are written as one byte, and 64 is also the largest table TryDecode accepts.
            if (prefabs.Count > 64) throw new InvalidDataException("Invalid prefab table");
            // leaveOpen keeps the stream usable after the writer is disposed and flushed, so the
            // length check and hash below see every byte.
            using (var w = new BinaryWriter(o, System.Text.Encoding.UTF8, true))
            {
                // Chooses the schema number written next: 2 only when Extended holds, otherwise 1
                // with no trailing extension.
                var wide = Extended(s);
                // Strings use BinaryWriter's length-prefixed UTF-8 form, which Str reads back;
                // enums are narrowed to one byte each.
                w.Write(Magic); w.Write(wide ? 2 : 1); w.Write(s.Id); w.Write(s.CompanionId); w.Write(s.WorldUid); w.Write(s.Commander); w.Write(s.CreatedUtcTicks); w.Write(s.ApprovedUtcTicks); w.Write(s.CompletedUtcTicks); w.Write((byte)s.Phase); w.Write(s.Reason); w.Write(s.BlueprintId); w.Write(s.CatalogFingerprint); w.Write(s.CampaignId); w.Write(s.CampaignConsent);
                // Extras carries its count before the strings so the reader knows how many follow;
                // the reader accepts at most eight.
                w.Write((byte)s.Spec.Kind); w.Write((byte)s.Spec.Shape); w.Write(s.Spec.Axis); w.Write(s.Spec.Cross); w.Write(s.Spec.Wing); w.Write(s.Spec.Levels); w.Write((byte)s.Spec.Roof); w.Write(s.Spec.Pitch); w.Write((byte)s.Spec.Entrance); w.Write((byte)s.Spec.Windows); w.Write(s.Spec.Palette); w.Write(s.Spec.Seed); w.Write(s.Spec.WithInterior); w.Write(s.Spec.WithExterior); w.Write(s.Spec.StationPrelude); w.Write(s.Spec.Extras.Length); foreach (string x in s.Spec.Extras) w.Write(x);
                w.Write(s.OriginX); w.Write(s.OriginY); w.Write(s.OriginZ); w.Write(s.YawDegrees); w.Write(s.CenterXQ); w.Write(s.CenterZQ); w.Write(s.Batches); w.Write(s.Rebuilds); w.Write(s.SweepIndex);
                // Costs are sorted by ordinal key so the same dictionary gives the same bytes
                // whatever its insertion order.
                w.Write(s.Cost.Count); foreach (var x in s.Cost.OrderBy(k => k.Key, StringComparer.Ordinal)) { w.Write(x.Key); w.Write(x.Value); }
                w.Write(prefabs.Count); foreach (string p in prefabs) w.Write(p);
                w.Write(s.Pieces.Count);
                foreach (BuildSessionPiece p in s.Pieces)
                {
                    // Eight bytes per piece: table index, four one-byte values and three 16-bit
                    // coordinates. Validate bounds coordinates to ±30000 and yaw to 0–3, so these
                    // casts keep the value; X = -1200 is stored as the short -1200.
                    w.Write((byte)prefabs.IndexOf(p.Prefab)); w.Write((byte)p.Role); w.Write((byte)p.Stage); w.Write((byte)p.Yaw); w.Write((byte)p.State); w.Write((short)p.X); w.Write((short)p.Y); w.Write((short)p.Z);
                }
                // The extension sits after the pieces so the schema-1 layout before it is
                // unchanged.
                if (wide)
                {
                    w.Write((byte)s.Spec.Style);
                    // -1 marks no furnishing list, distinct from an empty list written as 0; the
                    // reader leaves Furnish null for -1.
                    w.Write(s.Spec.Furnish == null ? -1 : s.Spec.Furnish.Length);
                    if (s.Spec.Furnish != null) foreach (string f in s.Spec.Furnish) w.Write(f);
                    w.Write(s.FloorTopQ);
                }
            }
            // The limit counts the 32-byte hash still to come and matches the 16 KiB ceiling in
            // TryDecode: a 16,352-byte body gives exactly 16,384 bytes and passes, one byte more
            // is refused.
            if (o.Length + 32 > 16 * 1024) throw new InvalidDataException("Structure journal size exceeded");
            // Snapshot of the body alone, taken before the digest is appended to the same stream,
            // so the hash covers only the body.
            byte[] b = o.ToArray();
            using var sha = SHA256.Create(); o.Write(sha.ComputeHash(b), 0, 32);
            // The second snapshot includes the digest at the end.
            return o.ToArray();
        }
        /// <summary>
        /// Returns false with the exception message in error for any malformed, altered or
        /// mismatched blob; session is set only on success.
        /// </summary>
        public static bool TryDecode(byte[] blob, long world, string companionId, long commander, out BuildSession session, out string error)
        {
            session = null; error = "";
            try
            {
                // The fixed header alone is longer than 32 bytes, so anything under 64 cannot hold
                // a body plus its digest.
                if (blob == null || blob.Length < 64 || blob.Length > 16 * 1024) throw new InvalidDataException("Invalid structure blob size");
                using (var sha = SHA256.Create())
                {
                    byte[] expected = sha.ComputeHash(blob, 0, blob.Length - 32);
                    int diff = 0;
                    // All 32 bytes are folded into diff before the result is tested, so the loop
                    // does not stop at the first differing byte.
                    for (int i = 0; i < 32; i++) diff |= expected[i] ^ blob[blob.Length - 32 + i];
                    if (diff != 0) throw new InvalidDataException("Structure checksum mismatch");
                }
                // The reader sees only the body, which keeps the digest out of parsing and out of
                // the end-of-stream check below.
                using var ms = new MemoryStream(blob, 0, blob.Length - 32, false); using var r = new BinaryReader(ms);
                if (r.ReadInt32() != Magic) throw new InvalidDataException("Unknown structure schema");
                int schema = r.ReadInt32();
                if (schema != 2 && schema != 1) throw new InvalidDataException("Unknown structure schema");
                // Each string passes through Str with its own length ceiling; a longer one throws
                // and ends decoding.
                var s = new BuildSession { Id = Str(r, 32), CompanionId = Str(r, 32), WorldUid = r.ReadInt64(), Commander = r.ReadInt64(), CreatedUtcTicks = r.ReadInt64(), ApprovedUtcTicks = r.ReadInt64(), CompletedUtcTicks = r.ReadInt64() };
                s.Phase = (BuildSessionPhase)r.ReadByte(); s.Reason = Str(r, 200); s.BlueprintId = Str(r, 32); s.CatalogFingerprint = Str(r, 32);
                s.CampaignId = Str(r, 96); s.CampaignConsent = r.ReadBoolean();
                // The extras count is bounded to 0–8 before the array is allocated, so a corrupt
                // count cannot request a huge array.
                s.Spec.Kind = (ArchKind)r.ReadByte(); s.Spec.Shape = (ArchShape)r.ReadByte(); s.Spec.Axis = r.ReadInt32(); s.Spec.Cross = r.ReadInt32(); s.Spec.Wing = r.ReadInt32(); s.Spec.Levels = r.ReadInt32(); s.Spec.Roof = (ArchRoofMode)r.ReadByte(); s.Spec.Pitch = r.ReadInt32(); s.Spec.Entrance = (ArchSide)r.ReadByte(); s.Spec.Windows = (ArchWindows)r.ReadByte(); s.Spec.Palette = Str(r, 24); s.Spec.Seed = r.ReadInt32(); s.Spec.WithInterior = r.ReadBoolean(); s.Spec.WithExterior = r.ReadBoolean(); s.Spec.StationPrelude = r.ReadBoolean(); int extras = r.ReadInt32(); if (extras < 0 || extras > 8) throw new InvalidDataException("Invalid extras"); s.Spec.Extras = new string[extras]; for (int i = 0; i < extras; i++) s.Spec.Extras[i] = Str(r, 32);
                s.OriginX = r.ReadSingle(); s.OriginY = r.ReadSingle(); s.OriginZ = r.ReadSingle(); s.YawDegrees = r.ReadSingle(); s.CenterXQ = r.ReadInt32(); s.CenterZQ = r.ReadInt32(); s.Batches = r.ReadInt32(); s.Rebuilds = r.ReadInt32(); s.SweepIndex = r.ReadInt32();
                int costs = r.ReadInt32();
                if (costs < 0 || costs > 24) throw new InvalidDataException("Invalid cost count");
                // Each cost needs a non-empty, unique key and a quantity from 1 to 100000; a
                // repeated key is refused rather than overwritten.
                for (int i = 0; i < costs; i++) { string key = Str(r, 64); int q = r.ReadInt32(); if (key.Length == 0 || q < 1 || q > 100000 || s.Cost.ContainsKey(key)) throw new InvalidDataException("Invalid cost"); s.Cost[key] = q; }
                int dictCount = r.ReadInt32();
                // An empty table is refused because every valid session has at least one piece.
                if (dictCount < 1 || dictCount > 64) throw new InvalidDataException("Invalid prefab table");
                var dict = new List<string>(); for (int i = 0; i < dictCount; i++) dict.Add(Str(r, 32));
                int pieceCount = r.ReadInt32();
                // Same 1–420 range that Validate applies to the piece list.
                if (pieceCount < 1 || pieceCount > 420) throw new InvalidDataException("Invalid piece count");
                for (int i = 0; i < pieceCount; i++)
                {
                    // ReadByte returns 0–255, so only the upper bound needs checking against the
                    // table size.
                    int dictIdx = r.ReadByte();
                    if (dictIdx >= dict.Count) throw new InvalidDataException("Invalid prefab index");
                    // Role, stage and state are cast unchecked here; the final Validate rejects
                    // undefined values.
                    s.Pieces.Add(new BuildSessionPiece { Prefab = dict[dictIdx], Role = (ArchRole)r.ReadByte(), Stage = (ArchStage)r.ReadByte(), Yaw = r.ReadByte(), State = (BuildPieceState)r.ReadByte(), X = r.ReadInt16(), Y = r.ReadInt16(), Z = r.ReadInt16() });
                }
                if (schema == 2)
                {
                    // Schema 2 extension. Read order is fixed: style, furnish, floorTopQ.
                    // Schema 1 ends at pieces; everything below it must stay byte-identical.
                    s.Spec.Style = (ArchStyle)r.ReadByte();
                    int fn = r.ReadInt32();
                    // -1 leaves Furnish null; 0 to 16 reads that many names.
                    if (fn < -1 || fn > 16) throw new InvalidDataException("Invalid furnishings");
                    if (fn >= 0)
                    {
                        s.Spec.Furnish = new string[fn];
                        for (int i = 0; i < fn; i++) s.Spec.Furnish[i] = Str(r, 32);
                    }
                    s.FloorTopQ = r.ReadInt32();
                    // A schema-2 file that carries nothing the schema-1 reader would have
                    // dropped is rejected, so there is exactly one encoding per session.
                    if (!Extended(s)) throw new InvalidDataException("Empty schema 2 extension");
                }
                // Leftover bytes in the body fail here, as does a blob stored for another world,
                // companion or commander.
                if (ms.Position != ms.Length || s.WorldUid != world || s.CompanionId != companionId || s.Commander != commander) throw new InvalidDataException("Structure identity/world or payload mismatch");
                // The last Validate catches values that passed the per-field reads, such as
                // undefined enum bytes or a completed phase with unfinished pieces.
                Validate(s); session = s; return true;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException || ex is OverflowException || ex is EndOfStreamException) { error = ex.Message; return false; }
        }
        // Whether the session holds anything schema 1 cannot carry: a style other than
        // the default, explicit furnishings or a known floor height.
        private static bool Extended(BuildSession s) { return s.Spec.Style != ArchStyle.Plain || s.Spec.Furnish != null || s.FloorKnown; }
        /// <summary>
        /// The limit applies to characters after reading; a truncated string raises
        /// EndOfStreamException, which TryDecode's filter turns into false.
        /// </summary>
        private static string Str(BinaryReader r, int max) { string s = r.ReadString(); if (s.Length > max) throw new InvalidDataException("Oversized structure string"); return s; }
        /// <summary>
        /// Throws InvalidDataException at the first broken rule instead of returning a result.
        /// </summary>
        public static void Validate(BuildSession s)
        {
            // Session rules: valid ids, nonzero world and commander, a defined phase other than
            // None, finite origin, yaw in [0, 360), 1 to 420 pieces and a sweep index no greater
            // than the piece count.
            if (!BuildingPlan.ValidId(s.Id) || !BuildingPlan.ValidId(s.CompanionId) || s.WorldUid == 0 || s.Commander == 0 || s.CreatedUtcTicks < 0 || s.CreatedUtcTicks > DateTime.MaxValue.Ticks || !Enum.IsDefined(typeof(BuildSessionPhase), s.Phase) || s.Phase == BuildSessionPhase.None || !BuildingPlan.FinitePosition(s.OriginX, s.OriginY, s.OriginZ) || !BuildingPlan.Finite(s.YawDegrees) || s.YawDegrees < 0f || s.YawDegrees >= 360f || s.Pieces.Count < 1 || s.Pieces.Count > 420 || s.Reason.Length > 200 || s.Batches < 0 || s.Rebuilds < 0 || s.SweepIndex < 0 || s.SweepIndex > s.Pieces.Count)
                throw new InvalidDataException("Invalid structure session");
            // FloorTopQ is bounded only when FloorKnown; furnish names must be non-empty valid
            // prefab names of at most 32 characters.
            if (!Enum.IsDefined(typeof(ArchKind), s.Spec.Kind) || !Enum.IsDefined(typeof(ArchShape), s.Spec.Shape) || !Enum.IsDefined(typeof(ArchRoofMode), s.Spec.Roof) || !Enum.IsDefined(typeof(ArchSide), s.Spec.Entrance) || !Enum.IsDefined(typeof(ArchWindows), s.Spec.Windows) || !Enum.IsDefined(typeof(ArchStyle), s.Spec.Style) || (s.FloorKnown && Math.Abs(s.FloorTopQ) > 30000) || (s.Spec.Furnish != null && (s.Spec.Furnish.Length > 16 || s.Spec.Furnish.Any(f => f == null || f.Length == 0 || f.Length > 32 || !BuildingPlan.ValidPrefab(f)))) || s.Spec.Axis < 1 || s.Spec.Axis > 64 || s.Spec.Cross < 1 || s.Spec.Cross > 64 || s.Spec.Wing < 0 || s.Spec.Wing > 64 || s.Spec.Levels < 1 || s.Spec.Levels > 8) throw new InvalidDataException("Invalid structure spec");
            // The ±30000 coordinate bound keeps each value within the signed 16 bits Encode
            // writes.
            foreach (BuildSessionPiece p in s.Pieces)
                if (p.Prefab.Length == 0 || p.Prefab.Length > 32 || !BuildingPlan.ValidPrefab(p.Prefab) || p.Yaw < 0 || p.Yaw > 3 || !Enum.IsDefined(typeof(BuildPieceState), p.State) || !Enum.IsDefined(typeof(ArchRole), p.Role) || !Enum.IsDefined(typeof(ArchStage), p.Stage) || Math.Abs(p.X) > 30000 || Math.Abs(p.Y) > 30000 || Math.Abs(p.Z) > 30000) throw new InvalidDataException("Invalid structure piece");
            // A session may claim Completed only when every piece reports Done.
            if (s.Phase == BuildSessionPhase.Completed && s.Pieces.Any(p => !p.Done)) throw new InvalidDataException("Unconfirmed structure completion");
        }
    }
    /// <summary>
    /// Times how long one piece of one session has been obstructed; there is a single timer, so
    /// moving to another piece or session restarts it.
    /// </summary>
    public sealed class StructureSiteWatch
    {
        public const double SiteWaitSeconds = 6.0;
        public const double CreatureWaitSeconds = 30.0;
        public const double LookSeconds = 1.5;
        public const double MinimumLookSeconds = 0.25;
        private string sessionId = "";
        private int pieceIndex = -1;
        private double since = double.NaN;
        public void Clear() { sessionId = ""; pieceIndex = -1; since = double.NaN; }
        /// <summary>
        /// Elapsed seconds since the obstruction began, or zero when undated, when now is NaN or
        /// when the clock has gone backwards.
        /// </summary>
        public double Waited(double now)
        {
            if (double.IsNaN(since) || double.IsNaN(now) || now < since) return 0.0;
            return now - since;
        }
        // <paramref name="transient"/> is set when a creature is what stands on the site,
        // which is given the longer wait.
        public StructureSiteAction Decide(string session, int sessionIndex, int refusedAt, bool transient, double now, out double lookAgainIn)
        {
            lookAgainIn = 0.0;
            // A positive refusal position wins over any timing and leaves the timer untouched.
            if (refusedAt > 0) return StructureSiteAction.Cut;
            // Do not record a clock the scheduler never gave. A watch that remembered
            // NaN stayed undated, and an undated watch never ran out.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0.0) return StructureSiteAction.Block;
            string s = session ?? "";
            // Restart the timer for a different session or piece, when it was never dated, or when
            // the clock went backwards.
            if (!string.Equals(s, sessionId, StringComparison.Ordinal) || sessionIndex != pieceIndex || double.IsNaN(since) || now < since)
            {
                sessionId = s; pieceIndex = sessionIndex; since = now;
            }
            // A creature gets 30 seconds, any other obstruction 6.
            double left = (transient ? CreatureWaitSeconds : SiteWaitSeconds) - (now - since);
            if (left <= 0.0) return StructureSiteAction.Block;
            // The remaining time clamped to 0.25–1.5 seconds: on a 6-second wait started at 10,
            // now 15 leaves 1, so look again in 1; at 15.9 the 0.1 left becomes 0.25; at 11 the 5
            // left becomes 1.5.
            lookAgainIn = Math.Max(MinimumLookSeconds, Math.Min(LookSeconds, left));
            return StructureSiteAction.Wait;
        }
    }
    /// <summary>
    /// Decides whether a blocked build may resume by itself and spaces those attempts apart.
    /// </summary>
    public sealed class StructureRecheck
    {
        // One question then a gap that doubles between tries.
        public const double LookSeconds = 3.0;
        public const double MaximumBackoffSeconds = 48.0;
        /// <summary>
        /// After four counted attempts Exhausted holds and Decide only waits, until a new session
        /// or progress resets the count.
        /// </summary>
        public const int MaximumAutoResumes = 4;
        /// <summary>
        /// Negative infinity lets the first Look pass at any finite time.
        /// </summary>
        private double nextAt = double.NegativeInfinity;
        private int attempts;
        /// <summary>
        /// Done count recorded at the last attempt; -1 means none since the last reset.
        /// </summary>
        private int lastDone = -1;
        private string sessionId = "";
        private bool told;
        public int Attempts { get { return attempts; } }
        public bool Exhausted { get { return attempts >= MaximumAutoResumes; } }
        // Set when the last resume was the first of its session and should be announced.
        public bool ShouldTell { get; private set; }
        public void Reset()
        {
            nextAt = double.NegativeInfinity; attempts = 0; lastDone = -1; sessionId = ""; told = false; ShouldTell = false;
        }
        // Whether the scan happens this tick.
        public bool Look(double now)
        {
            // NaN never passes; otherwise at most one scan every three seconds, unless Backoff has
            // pushed nextAt further out.
            if (double.IsNaN(now) || now < nextAt) return false;
            nextAt = now + LookSeconds;
            return true;
        }
        /// <summary>
        /// Returns Resume only when blocked for a known cause that is now gone, CanAct is set,
        /// attempts remain, and a staged build is not short of materials. It changes no attempt
        /// count or timing; only Resumed and Refused do.
        /// </summary>
        public StructureRecheckAction Decide(in StructureRecheckFacts f)
        {
            // A new session, or progress since the last try, starts the count again.
            if (!string.Equals(f.SessionId, sessionId, StringComparison.Ordinal)) { attempts = 0; lastDone = -1; told = false; sessionId = f.SessionId; }
            else if (lastDone >= 0 && f.Done > lastDone) { attempts = 0; lastDone = -1; told = false; }
            if (!f.Blocked || f.Cause == StructureBlockCause.None) return StructureRecheckAction.Wait;
            if (f.Staged && f.Cause == StructureBlockCause.Materials) return StructureRecheckAction.Wait;
            if (!f.CauseGone || !f.CanAct) return StructureRecheckAction.Wait;
            if (Exhausted) return StructureRecheckAction.Wait;
            return StructureRecheckAction.Resume;
        }
        public void Resumed(double now, int done)
        {
            // Only the first resume of a session is announced.
            ShouldTell = !told; told = true;
            Backoff(now, done);
        }
        /// <summary>
        /// A refused resume still counts as an attempt and delays the next look, but is never
        /// announced.
        /// </summary>
        public void Refused(double now, int done) { ShouldTell = false; Backoff(now, done); }
        private void Backoff(double now, int done)
        {
            attempts++; lastDone = done;
            // With the three-second base, attempts 1 to 4 wait 6, 12, 24 and 48 seconds; the
            // exponent stops at four and the result is capped at 48.
            double wait = LookSeconds * Math.Pow(2.0, Math.Min(attempts, MaximumAutoResumes));
            // This replaces the spacing Look set, so the next scan waits for the full backoff.
            nextAt = now + Math.Min(MaximumBackoffSeconds, wait);
        }
    }
}
