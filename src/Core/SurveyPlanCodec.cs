/*
 * Serializes a SurveyPlan to a checksummed binary blob and restores it. Encode validates the plan,
 * writes every persisted field in a fixed order with BinaryWriter, appends a SHA-256 of that body
 * and enforces a 6 KB ceiling. TryDecode checks the size and hash, reads the same fields in the
 * same order, and rejects trailing bytes and plans that belong to another world, companion or
 * commander. It then runs the shared Validate. Any change to field order or types must be mirrored
 * in both methods, and Schema lets an older layout be refused rather than misread.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core {
    public static class SurveyPlanCodec {
        /// <summary>
        /// MaximumBytes is 6144. Encode throws above it, and TryDecode rejects larger blobs before
        /// hashing.
        /// </summary>
        public const int Magic = 0x59565253; public const int Schema = 1; public const int MaximumBytes = 6 * 1024;
        public static byte[] Encode(SurveyPlan plan) {
            Validate(plan);
            using (var ms = new MemoryStream()) {
                // leaveOpen true keeps the MemoryStream usable after the writer is disposed, and
                // disposing the writer flushes it before ToArray reads the body.
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) {
                    w.Write(Magic); w.Write(Schema); w.Write(plan.Id); w.Write(plan.CompanionId);
                    w.Write(plan.WorldUid); w.Write(plan.Commander);
                    w.Write(plan.AnchorX); w.Write(plan.AnchorY); w.Write(plan.AnchorZ);
                    w.Write(plan.Radius); w.Write(plan.ViewRadius);
                    w.Write(plan.MaxPathMeters); w.Write(plan.MaxSeconds); w.Write(plan.MaxRisk);
                    w.Write((int)plan.Status); w.Write((int)plan.Stop);
                    w.Write(plan.Elapsed); w.Write(plan.ReturnElapsed); w.Write(plan.ReturnLimit);
                    w.Write(plan.PathMeters); w.Write(plan.ReturnMeters);
                    w.Write(plan.Risk); w.Write(plan.SuspendCount); w.Write(plan.BlockedStreak); w.Write(plan.ReturnAttempts); w.Write(plan.Current);
                    w.Write(plan.WasReturning);
                    w.Write(plan.StartWorldTicks); w.Write(plan.EndWorldTicks);
                    w.Write(plan.FoundNew); w.Write(plan.FoundSeen); w.Write(plan.FoundDangers);
                    w.Write(plan.Reason); w.Write(plan.ReportText); w.Write(plan.FindingsLine);
                    w.Write(plan.Waypoints.Count);
                    // State and Skip are stored as single bytes, so their enum values must fit in
                    // a byte to round-trip.
                    foreach (var wp in plan.Waypoints) { w.Write(wp.X); w.Write(wp.Y); w.Write(wp.Z); w.Write((byte)wp.State); w.Write((byte)wp.Skip); }
                    w.Write(plan.OutcomeVerifiedUtcTicks); w.Write(plan.MemoryRecorded); w.Write(plan.MemoryDescription);
                }
                byte[] body = ms.ToArray();
                // The 32-byte digest covers everything written before it and is appended to the
                // same stream, so the final blob is the body followed by its hash.
                using (SHA256 sha = SHA256.Create()) { byte[] digest = sha.ComputeHash(body); ms.Write(digest, 0, 32); }
                // The size check runs on the full blob, digest included.
                if (ms.Length > MaximumBytes) throw new InvalidDataException("Survey state too large");
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Returns false, with the exception message in error, for malformed, truncated, corrupted
        /// or foreign blobs; plan stays null then. Exceptions of other types propagate.
        /// </summary>
        public static bool TryDecode(byte[] blob, long world, string companionId, long commander, out SurveyPlan plan, out string error) {
            plan = null; error = "";
            try {
                if (blob == null || blob.Length < 96 || blob.Length > MaximumBytes) throw new InvalidDataException("Invalid survey blob size");
                using (SHA256 sha = SHA256.Create()) {
                    // The XOR of every byte pair is ORed into diff, so all 32 bytes are compared
                    // with no early exit.
                    byte[] want = sha.ComputeHash(blob, 0, blob.Length - 32); int diff = 0;
                    for (int i = 0; i < 32; i++) diff |= want[i] ^ blob[blob.Length - 32 + i];
                    if (diff != 0) throw new InvalidDataException("Survey checksum mismatch");
                }
                // The reader sees only the body, so reading past it throws EndOfStreamException,
                // an IOException that the filter catches.
                using (var ms = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (var r = new BinaryReader(ms, Encoding.UTF8)) {
                    // Both values are read before any field, so a blob with a different layout is
                    // refused before its fields are interpreted.
                    if (r.ReadInt32() != Magic || r.ReadInt32() != Schema) throw new InvalidDataException("Unknown survey schema");
                    // The initializer reads fields top to bottom in Encode's write order. Enum
                    // casts accept any integer, and Validate checks them later.
                    var p = new SurveyPlan {
                        Id = r.ReadString(), CompanionId = r.ReadString(), WorldUid = r.ReadInt64(), Commander = r.ReadInt64(),
                        AnchorX = r.ReadSingle(), AnchorY = r.ReadSingle(), AnchorZ = r.ReadSingle(), Radius = r.ReadSingle(), ViewRadius = r.ReadSingle(),
                        MaxPathMeters = r.ReadSingle(), MaxSeconds = r.ReadSingle(), MaxRisk = r.ReadInt32(),
                        Status = (SurveyStatus)r.ReadInt32(), Stop = (SurveyStop)r.ReadInt32(), Elapsed = r.ReadSingle(), ReturnElapsed = r.ReadSingle(), ReturnLimit = r.ReadSingle(),
                        PathMeters = r.ReadSingle(), ReturnMeters = r.ReadSingle(), Risk = r.ReadInt32(), SuspendCount = r.ReadInt32(), BlockedStreak = r.ReadInt32(), ReturnAttempts = r.ReadInt32(), Current = r.ReadInt32(),
                        WasReturning = r.ReadBoolean(),
                        StartWorldTicks = r.ReadInt64(), EndWorldTicks = r.ReadInt64(), FoundNew = r.ReadInt32(), FoundSeen = r.ReadInt32(), FoundDangers = r.ReadInt32(),
                        Reason = r.ReadString(), ReportText = r.ReadString(), FindingsLine = r.ReadString() };
                    // The count is bounded before the loop, so a corrupt count cannot drive a long
                    // read loop; 3 to 24 matches SurveyPlan's waypoint limits.
                    int count = r.ReadInt32(); if (count < 3 || count > 24) throw new InvalidDataException("Invalid survey waypoint count");
                    for (int i = 0; i < count; i++) p.Waypoints.Add(new SurveyWaypoint {
                        X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), State = (SurveyWaypointState)r.ReadByte(), Skip = (SurveySkip)r.ReadByte()
                    });
                    p.OutcomeVerifiedUtcTicks = r.ReadInt64(); p.MemoryRecorded = r.ReadBoolean(); p.MemoryDescription = r.ReadString();
                    // Position must equal the body length, so extra bytes after MemoryDescription
                    // fail even when the hash matches.
                    if (ms.Position != ms.Length || p.WorldUid != world || p.CompanionId != companionId || p.Commander != commander) throw new InvalidDataException("Survey identity/world mismatch");
                    Validate(p); plan = p; return true;
                }
            } catch (Exception e) when (e is InvalidDataException || e is IOException || e is ArgumentException || e is OverflowException) { error = e.Message; return false; }
        }
        /// <summary>
        /// Throws InvalidDataException naming the failed check, or ArgumentNullException for a null
        /// plan. It runs before encoding and after decoding, so both directions accept the same
        /// states. Its numeric limits repeat SurveyPlan's constants and the caps that AddTravel,
        /// AddRisk and Tick apply.
        /// </summary>
        public static void Validate(SurveyPlan plan) {
            if (plan == null) throw new ArgumentNullException("plan");
            Require(BuildingPlan.ValidId(plan.Id) && BuildingPlan.ValidId(plan.CompanionId) && plan.WorldUid != 0 && plan.Commander != 0, "identity");
            Require(BuildingPlan.FinitePosition(plan.AnchorX, plan.AnchorY, plan.AnchorZ), "anchor");
            Require(BuildingPlan.Finite(plan.Radius) && plan.Radius >= 16f && plan.Radius <= 128f, "radius");
            Require(BuildingPlan.Finite(plan.ViewRadius) && plan.ViewRadius >= 8f && plan.ViewRadius <= 28f, "view");
            Require(BuildingPlan.Finite(plan.MaxPathMeters) && plan.MaxPathMeters >= 60f && plan.MaxPathMeters <= 2000f, "path budget");
            Require(BuildingPlan.Finite(plan.MaxSeconds) && plan.MaxSeconds >= 60f && plan.MaxSeconds <= 2400f, "time budget");
            Require(plan.MaxRisk >= 1 && plan.MaxRisk <= 10, "risk budget");
            Require(Enum.IsDefined(typeof(SurveyStatus), plan.Status) && Enum.IsDefined(typeof(SurveyStop), plan.Stop), "enum");
            // The 1.01 slack admits Tick's cap of limit + 1 s, with a margin for float rounding.
            Require(BuildingPlan.Finite(plan.Elapsed) && plan.Elapsed >= 0 && plan.Elapsed <= plan.MaxSeconds + 1.01f, "elapsed");
            // ReturnBudget never exceeds 420 s, so 600 leaves headroom.
            Require(BuildingPlan.Finite(plan.ReturnLimit) && plan.ReturnLimit >= 0f && plan.ReturnLimit <= 600f, "return limit");
            Require(BuildingPlan.Finite(plan.ReturnElapsed) && plan.ReturnElapsed >= 0 && plan.ReturnElapsed <= plan.ReturnLimit + 1.01f, "return elapsed");
            Require(BuildingPlan.Finite(plan.PathMeters) && plan.PathMeters >= 0 && plan.PathMeters <= 4000, "path");
            Require(BuildingPlan.Finite(plan.ReturnMeters) && plan.ReturnMeters >= 0 && plan.ReturnMeters <= 6000, "return path");
            Require(plan.Risk >= 0 && plan.Risk <= 1000 && plan.SuspendCount >= 0 && plan.SuspendCount <= 100000, "risk/suspend counters");
            // BlockedStreak and ReturnAttempts may not exceed 3, the points at which
            // MarkCurrentBlocked reports and ResumeByCommand refuses.
            Require(plan.BlockedStreak >= 0 && plan.BlockedStreak <= 3 && plan.ReturnAttempts >= 0 && plan.ReturnAttempts <= 3, "block counters");
            Require(plan.Waypoints.Count >= 3 && plan.Waypoints.Count <= 24, "waypoint count");
            Require(plan.Current >= -1 && plan.Current < plan.Waypoints.Count, "current waypoint");
            Require(plan.StartWorldTicks >= 0 && plan.EndWorldTicks >= 0 && (plan.EndWorldTicks == 0 || plan.EndWorldTicks >= plan.StartWorldTicks), "world ticks");
            Require(plan.FoundNew >= 0 && plan.FoundNew <= 100000 && plan.FoundSeen >= 0 && plan.FoundSeen <= 100000 && plan.FoundDangers >= 0 && plan.FoundDangers <= 100000, "findings");
            Require(plan.Reason != null && plan.Reason.Length <= 256, "reason");
            Require(plan.ReportText != null && plan.ReportText.Length <= 900 && SafeMultiline(plan.ReportText), "report text");
            // FindingsLine must be a single line; ReportText may contain line feeds but no other
            // control characters.
            Require(plan.FindingsLine != null && plan.FindingsLine.Length <= 200 && SafeMultiline(plan.FindingsLine) && plan.FindingsLine.IndexOf('\n') < 0, "findings line");
            for (int i = 0; i < plan.Waypoints.Count; i++) {
                var wp = plan.Waypoints[i]; float dx = wp.X - plan.AnchorX, dz = wp.Z - plan.AnchorZ;
                // Waypoints must lie within the radius horizontally; the 0.5 added to the squared
                // radius absorbs float error from Generate's sin/cos placement.
                Require(BuildingPlan.FinitePosition(wp.X, wp.Y, wp.Z) && dx * dx + dz * dz <= plan.Radius * plan.Radius + .5f, "waypoint position");
                // A Skipped waypoint must carry a reason and every other state must carry none,
                // matching how Skip sets both together.
                Require(Enum.IsDefined(typeof(SurveyWaypointState), wp.State) && Enum.IsDefined(typeof(SurveySkip), wp.Skip) && ((wp.State == SurveyWaypointState.Skipped) == (wp.Skip != SurveySkip.None)), "waypoint state");
            }
            // A current waypoint is legal only while Outbound and only if it is still Pending, as
            // TrySelectNext leaves it.
            if (plan.Current >= 0) Require(plan.Status == SurveyStatus.Outbound && plan.Waypoints[plan.Current].State == SurveyWaypointState.Pending, "current waypoint state");
            // Returning, Blocked and Done need a stop reason, and Suspended needs one only if it
            // interrupted a return. Outbound must have neither a stop nor WasReturning.
            switch (plan.Status) {
                case SurveyStatus.Outbound: Require(plan.Stop == SurveyStop.None && !plan.WasReturning, "outbound stop"); break;
                case SurveyStatus.Returning: Require(plan.Stop != SurveyStop.None, "returning without stop"); break;
                case SurveyStatus.Blocked: Require(plan.Stop != SurveyStop.None, "blocked without stop"); break;
                case SurveyStatus.Suspended: Require(!plan.WasReturning || plan.Stop != SurveyStop.None, "suspended return without stop"); break;
                case SurveyStatus.Done: Require(plan.Stop != SurveyStop.None && plan.Current == -1, "done without stop"); break;
            }
            // A verification time needs evidence on the plan, and MemoryRecorded needs a
            // verification time, so HasPendingMemory can be true only for a verified outcome.
            Require(BuildingMemoryReceipt.ValidTime(plan.OutcomeVerifiedUtcTicks) && (plan.OutcomeVerifiedUtcTicks == 0 || SurveyMemoryReceipt.HasEvidence(plan)) && (!plan.MemoryRecorded || plan.OutcomeVerifiedUtcTicks > 0), "memory receipt");
            BuildingMemoryReceipt.ValidateDescription(plan.OutcomeVerifiedUtcTicks, plan.MemoryDescription);
        }
        private static void Require(bool condition, string what) { if (!condition) throw new InvalidDataException("Invalid survey " + what); }
        /// <summary>
        /// Rejects every control character except line feed, so carriage returns and tabs fail.
        /// </summary>
        private static bool SafeMultiline(string text) { foreach (char c in text) if (char.IsControl(c) && c != '\n') return false; return true; }
    }
}
