/*
 * Tracks one exploration mission on top of an ExplorationIslandState and saves it to a checked
 * binary blob. The mission holds the stage, the end reason, the blocked cells, the relocation
 * state, texts and timers. Continue starts a fresh island state from a finished mission and
 * carries over visited cells within the new radius and all blocked cells.
 * ExplorationMissionCodec.Encode writes the fields in a fixed order, embeds the island blob and
 * appends a SHA-256 of the body. TryDecode checks the hash and every bound, reads the fields back
 * in that same order, and turns a mission saved while outbound into a paused return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    public sealed class ExplorationMission
    {
        /// <summary>
        /// Caps the Blocked set: MarkBlocked stops adding at this count, and TryDecode rejects a
        /// blob listing more.
        /// </summary>
        public const int MaximumBlocked = 64;
        /// <summary>
        /// Character cap on the refusal and report texts when they are written; longer texts are
        /// cut.
        /// </summary>
        public const int MaximumText = 600;
        /// <summary>
        /// TryDecode rejects a stored relocation count above this.
        /// </summary>
        public const int MaximumRelocations = 8;
        /// <summary>
        /// Size limit for a whole blob, including the 32-byte SHA-256 trailer. Encode throws above
        /// it and TryDecode rejects it.
        /// </summary>
        public const int MaximumBytes = 122880;
        public const int MaximumAutoResumes = 30;
        public const double WaitAreaSeconds = 20.0;
        public const double ReturnSeconds = 600.0;
        public const double AutoResumeSeconds = 5.0;
        public const double RelocationSeconds = 90.0;
        public const float ReturnArrivalMeters = 6f;
        public const float RelocationArrivalMeters = 10f;
        public const float ReturnWalkStopMeters = 5f;

        public ExplorationIslandState Island { get; internal set; }
        public ExplorationMissionStage Stage { get; internal set; } = ExplorationMissionStage.Outbound;
        public ExplorationMissionEnd End { get; internal set; }
        public bool BiomeOnly { get; internal set; }
        public uint BaseBiome { get; internal set; }
        public bool ManualHold { get; internal set; }
        public bool ReportDelivered { get; internal set; }
        public string TaskId { get { return Island.CommandId; } }
        public string RefusalText { get; internal set; } = "";
        public string ReportText { get; internal set; } = "";
        public int Relocations { get; internal set; }
        public double WaitSeconds { get; internal set; }
        public double ReturnElapsed { get; internal set; }
        public double PausedSeconds { get; internal set; }
        public double RelocationElapsed { get; internal set; }
        public int BlockedInRow { get; internal set; }
        public int AutoResumeTries { get; internal set; }
        public double WetSeconds { get; internal set; }
        public bool CancelPending { get; internal set; }
        public string EndNote { get; internal set; } = "";
        public int LastVisited { get; internal set; }
        public string GateText { get; internal set; } = "";
        public bool GateAllowed { get; internal set; }
        public bool GateNeeds { get; internal set; }
        public long LastGateTicks { get; internal set; } = long.MinValue;
        public bool Relocating { get; internal set; }
        public ExplorationCell Relocation { get; internal set; }
        public bool AfterReturnPause { get; internal set; }
        /// <summary>
        /// A sorted copy of the set. Encode writes cells in this order, and TryDecode requires
        /// strictly ascending cells.
        /// </summary>
        public IReadOnlyList<ExplorationCell> BlockedCells
        {
            get { return Blocked.OrderBy(c => c).ToArray(); }
        }
        public int BlockedCount { get { return Blocked.Count; } }
        public int ProbedCount { get { return Probed.Count; } }

        /// <summary>
        /// Marking a cell blocked also drops it from Probed, so a cell is not both blocked and
        /// probed.
        /// </summary>
        internal readonly HashSet<ExplorationCell> Blocked = new HashSet<ExplorationCell>();
        internal readonly Dictionary<ExplorationCell, long> Probed = new Dictionary<ExplorationCell, long>();

        public ExplorationMission(ExplorationIslandState island, bool biomeOnly, uint baseBiome)
        {
            Island = island ?? throw new ArgumentNullException("island");
            BiomeOnly = biomeOnly;
            BaseBiome = baseBiome;
        }

        public bool IsBlockedCell(ExplorationCell cell) { return Blocked.Contains(cell); }
        /// <summary>
        /// Once the cap is reached, a new cell is not stored, but it is still removed from Probed
        /// and still counts towards BlockedInRow. A duplicate also increments the counter.
        /// </summary>
        public void MarkBlocked(ExplorationCell cell)
        {
            if (Blocked.Count < MaximumBlocked) Blocked.Add(cell);
            Probed.Remove(cell);
            BlockedInRow++;
        }
        /// <summary>
        /// A cell the NPC is standing in goes to Island.Skipped rather than Blocked, and the island
        /// target is cleared if it was that cell. Both branches increment BlockedInRow.
        /// </summary>
        public void MarkUnreachable(ExplorationCell cell, ExplorationCell standingIn)
        {
            if (!cell.Equals(standingIn)) { MarkBlocked(cell); return; }
            Island.Skipped.Add(cell);
            BlockedInRow++;
            if (Island.HaveTarget && Island.Target.Equals(cell)) Island.HaveTarget = false;
        }
        /// <summary>
        /// Has no effect unless a relocation is in progress. The relocation target then becomes
        /// blocked and the relocation ends.
        /// </summary>
        public void MarkRelocationBlocked()
        {
            if (Relocating) { MarkBlocked(Relocation); Relocating = false; }
        }
        public void NoteReport(string text) { ReportText = text ?? ""; ReportDelivered = true; }
        /// <summary>
        /// Only the mission's stage, end reason and relocation flag change; the island state is
        /// left as it is.
        /// </summary>
        public void Abandon()
        {
            Stage = ExplorationMissionStage.Done;
            End = ExplorationMissionEnd.Refused;
            Relocating = false;
        }

        public bool IsActive { get { return Stage != ExplorationMissionStage.Done; } }
        /// <summary>
        /// Both the mission and its island must be paused; one paused without the other is not
        /// resumable.
        /// </summary>
        public bool Resumable { get { return Stage == ExplorationMissionStage.Paused && Island.Phase == ExplorationIslandPhase.Paused; } }

        /// <summary>
        /// Takes the smallest of the configured radius, 300 and the world distance minus
        /// WaitAreaSeconds, and then the requested radius if it is positive. For example, 500, 250
        /// and 0 give min(300, 230) = 230. Requesting 40.7 instead gives 40 after flooring. NaN or
        /// anything under 32 yields 0.
        /// </summary>
        public static double EffectiveRadius(double explorationMaxRadius, double activeWorldMaxDistance,
            double requestedRadius = 0)
        {
            double radius = Math.Min(Math.Min(explorationMaxRadius, 300.0),
                activeWorldMaxDistance - WaitAreaSeconds);
            if (requestedRadius > 0) radius = Math.Min(radius, requestedRadius);
            if (double.IsNaN(radius) || radius < 32.0) return 0;
            return Math.Floor(radius);
        }

        /// <summary>
        /// Apart from radius, maxSeconds and maxDistance, every argument is fixed. The last one is
        /// maxSeconds capped at 60, so 1800 gives 60 and 45 gives 45.
        /// </summary>
        public static ExplorationIslandOptions Options(double radius, double maxSeconds = 1800, double maxDistance = 6000)
        {
            return new ExplorationIslandOptions(true, radius, 32.0, maxSeconds, maxDistance, 35.0, 30.0, 24.0,
                Math.Min(60.0, maxSeconds));
        }

        /// <summary>
        /// Sets only the end reason; the stage is left unchanged.
        /// </summary>
        internal void Say(ExplorationMissionEnd end) { End = end; }

        // Only a finished mission that ran out of its time or distance budget, for the same world,
        // NPC and commander and a base that has barely moved, may be carried into a new mission.
        public static bool CanContinue(ExplorationMission previous, long world, string npc, long commander,
            double baseX, double baseZ, double maxBaseShift = 60.0)
        {
            if (previous == null || previous.IsActive) return false;
            if (previous.End != ExplorationMissionEnd.TimeBudget
                && previous.End != ExplorationMissionEnd.DistanceBudget) return false;
            ExplorationIslandState s = previous.Island;
            if (s.WorldUid != world || s.NpcId != npc || s.Commander != commander) return false;
            double dx = s.BaseX - baseX, dz = s.BaseZ - baseZ;
            // A base that moved by (30, 40) has shifted 50 m, which is within the default 60. The
            // previous island must also have fewer than 480 visited cells.
            return Math.Sqrt(dx * dx + dz * dz) <= maxBaseShift && s.VisitedCount < 480;
        }

        // Visited cells inside the new radius and the blocked cells carry over, so a search resumes
        // where the last one ran out of clock.
        public static ExplorationMission Continue(ExplorationMission previous, ExplorationIslandOptions options,
            string commandId, long nowTicks, bool biomeOnly, uint baseBiome)
        {
            // CanContinue receives the previous island's own world, NPC, commander and base, so
            // those checks and the zero base shift always pass here. Only the inactive state, the
            // budget end reason and the visited count actually filter.
            if (previous == null || options == null || !CanContinue(previous, previous.Island.WorldUid,
                previous.Island.NpcId, previous.Island.Commander, previous.Island.BaseX, previous.Island.BaseZ)) return null;

            ExplorationIslandState old = previous.Island;
            // Cell indices are in units of cell size, so a different size would place carried
            // cells at other world positions; such a continuation is refused.
            if (Math.Abs(options.CellMeters - old.Options.CellMeters) > 0.001) return null;

            // The new state keeps the old identity and base position but takes the new command id
            // and start ticks.
            ExplorationIslandState s = new ExplorationIslandState(options, old.WorldUid, old.NpcId, old.Commander,
                commandId, old.BaseX, old.BaseY, old.BaseZ, nowTicks);
            foreach (ExplorationCell cell in old.VisitedCells)
            {
                // A cell's centre is (index + 0.5) × cell size. With 32 m cells, cell (2, -1) lies
                // at world (80, -16); only cells within the radius of the old base carry over.
                double x = (cell.X + 0.5) * options.CellMeters, z = (cell.Z + 0.5) * options.CellMeters;
                double dx = x - old.BaseX, dz = z - old.BaseZ;
                if (Math.Sqrt(dx * dx + dz * dz) <= options.MaxRadius) s.Visited.Add(cell);
            }

            // The distance already walked is estimated as one leg of (cell size − 4) per visited
            // cell after the first. With 32 m cells and 11 cells this is 10 × 28 = 280 m. If it
            // reaches MaxDistance minus four cells (6000 − 128 = 5872 with the defaults), no
            // budget is left and null is returned.
            double remaining = s.Visited.Count > 1 ? (s.Visited.Count - 1) * (options.CellMeters - 4.0) : 0;
            if (remaining >= options.MaxDistance - options.CellMeters * 4.0) return null;
            s.PositionPasses = s.Visited.Count;
            s.DistanceMeters = remaining;

            ExplorationMission mission = new ExplorationMission(s, biomeOnly, baseBiome);
            // Unlike visited cells, blocked cells carry over with no radius filter.
            foreach (ExplorationCell cell in previous.BlockedCells) mission.Blocked.Add(cell);
            return mission;
        }
    }

    public static class ExplorationMissionCodec
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// First field of every blob; TryDecode rejects any other value before reading further.
        /// </summary>
        private const uint Magic = 0x4D58454Cu;
        /// <summary>
        /// No byte-order mark is written. Invalid UTF-8 throws, and because that exception is an
        /// ArgumentException, TryDecode catches it.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(ExplorationMission m)
        {
            if (m == null) throw new ArgumentNullException("m");
            // The island is encoded first, so its bytes can be written with a length prefix at the
            // end of the body.
            byte[] island = ExplorationIslandCodec.Encode(m.Island);
            using (MemoryStream stream = new MemoryStream())
            {
                // The stream is left open so the writer's disposal flushes into it while the hash
                // can still be appended.
                using (BinaryWriter w = new BinaryWriter(stream, Utf8, true))
                {
                    w.Write(Magic); w.Write(1);
                    Text(w, m.Island.CommandId, 64);
                    w.Write((byte)m.Stage); w.Write((byte)m.End);
                    w.Write(m.BiomeOnly); w.Write(m.BaseBiome);
                    w.Write(m.ManualHold); w.Write(m.ReportDelivered);
                    w.Write(m.Relocations);
                    Text(w, m.RefusalText, ExplorationMission.MaximumText); Text(w, m.ReportText, ExplorationMission.MaximumText);
                    IReadOnlyList<ExplorationCell> blocked = m.BlockedCells;
                    w.Write(blocked.Count);
                    foreach (ExplorationCell c in blocked) { w.Write(c.X); w.Write(c.Z); }
                    w.Write(island.Length); w.Write(island);
                }
                byte[] body = stream.ToArray();
                // The 32 counts the hash that is about to be appended, so the finished blob stays
                // within MaximumBytes.
                if (body.Length + 32 > ExplorationMission.MaximumBytes)
                    throw new InvalidDataException("Exploration mission exceeds blob limit");
                // The stream position is still at the end, so the hash lands directly after the
                // body. The result is the body followed by 32 hash bytes.
                using (SHA256 sha = SHA256.Create()) { byte[] hash = sha.ComputeHash(body); stream.Write(hash, 0, hash.Length); }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns false with the exception message for malformed data; exception types not listed
        /// in the filter propagate to the caller.
        /// </summary>
        public static bool TryDecode(byte[] blob, long world, string npc, long commander,
            out ExplorationMission mission, out string error)
        {
            mission = null; error = "";
            try
            {
                // Very short blobs are rejected before hashing; any valid blob carries at least
                // the 32-byte hash plus its header fields.
                if (blob == null || blob.Length < 100 || blob.Length > ExplorationMission.MaximumBytes)
                    throw new InvalidDataException("Invalid exploration mission size");
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] expected = sha.ComputeHash(blob, 0, blob.Length - 32);
                    int diff = 0;
                    // All 32 bytes are XOR-accumulated rather than stopping at the first mismatch,
                    // so the comparison time does not depend on where the bytes differ.
                    for (int i = 0; i < 32; i++) diff |= expected[i] ^ blob[blob.Length - 32 + i];
                    if (diff != 0) throw new InvalidDataException("Exploration mission checksum mismatch");
                }
                // The reader sees only the body, which excludes the hash trailer.
                using (MemoryStream stream = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (BinaryReader r = new BinaryReader(stream, Utf8))
                {
                    if (r.ReadUInt32() != Magic || r.ReadInt32() != SchemaVersion)
                        throw new InvalidDataException("Unknown exploration mission schema; preserve original blob");
                    // The command id is checked later by the island decoder against the embedded
                    // island.
                    string command = Text(r, 64);
                    byte stage = r.ReadByte(), end = r.ReadByte();
                    bool biomeOnly = Flag(r);
                    uint baseBiome = r.ReadUInt32();
                    bool manual = Flag(r), delivered = Flag(r);
                    int relocations = r.ReadInt32();
                    string refusal = Text(r, ExplorationMission.MaximumText), report = Text(r, ExplorationMission.MaximumText);
                    int count = r.ReadInt32();
                    if (count < 0 || count > ExplorationMission.MaximumBlocked)
                        throw new InvalidDataException("Blocked cells exceed bound");
                    List<ExplorationCell> blocked = new List<ExplorationCell>(); ExplorationCell previous = default(ExplorationCell);
                    for (int i = 0; i < count; i++)
                    {
                        ExplorationCell c = new ExplorationCell(r.ReadInt32(), r.ReadInt32());
                        // Strictly ascending order rules out both duplicates and unsorted lists,
                        // matching what BlockedCells gives Encode. The default previous value is
                        // never compared, because i starts at 0.
                        if (i > 0 && c.CompareTo(previous) <= 0) throw new InvalidDataException("Noncanonical blocked cells");
                        blocked.Add(c); previous = c;
                    }
                    int length = r.ReadInt32();
                    // The length must fit both the fixed bound and the bytes actually left, so
                    // ReadBytes cannot come back short.
                    if (length < 0 || length > 131072 || length > stream.Length - stream.Position)
                        throw new InvalidDataException("Invalid island blob length");
                    byte[] island = r.ReadBytes(length);
                    // The island is the last field, so any byte left over means the layout does
                    // not match.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing exploration mission fields");
                    // Enum and count validation comes after the whole layout has been read, so a
                    // truncated blob is reported by the reader first.
                    if (!Enum.IsDefined(typeof(ExplorationMissionStage), stage) || !Enum.IsDefined(typeof(ExplorationMissionEnd), end)
                        || relocations < 0 || relocations > ExplorationMission.MaximumRelocations)
                        throw new InvalidDataException("Invalid exploration mission fields");
                    ExplorationIslandState state; string islandError;
                    // The island decoder's own error message becomes this call's error.
                    if (!ExplorationIslandCodec.TryDecode(island, world, npc, commander, command, out state, out islandError) || state == null)
                        throw new InvalidDataException(islandError);
                    ExplorationMission restored = new ExplorationMission(state, biomeOnly, baseBiome)
                    { Stage = (ExplorationMissionStage)stage, End = (ExplorationMissionEnd)end, ManualHold = manual,
                      ReportDelivered = delivered, Relocations = relocations, RefusalText = refusal, ReportText = report };
                    foreach (ExplorationCell c in blocked) restored.Blocked.Add(c);
                    // A mission saved while still heading out resumes as a return with the Reload
                    // end reason. If its island was active, the island is paused for reload, loses
                    // its target, and gets a new revision from ExplorationIslandRules.Add.
                    if (restored.Stage == ExplorationMissionStage.Outbound)
                    {
                        restored.Stage = ExplorationMissionStage.Returning;
                        restored.End = ExplorationMissionEnd.Reload;
                        restored.AfterReturnPause = true;
                        ExplorationIslandState restoredIsland = restored.Island;
                        if (restoredIsland.Phase == ExplorationIslandPhase.Active)
                        {
                            restoredIsland.Phase = ExplorationIslandPhase.Paused;
                            restoredIsland.Reason = ExplorationIslandReason.Reload; restoredIsland.HaveTarget = false;
                            restoredIsland.Revision = ExplorationIslandRules.Add(restoredIsland.Revision);
                        }
                    }
                    else if (restored.Stage == ExplorationMissionStage.Returning && restored.End != ExplorationMissionEnd.Reload)
                    {
                        restored.AfterReturnPause = restored.Island.Phase == ExplorationIslandPhase.Paused;
                    }
                    mission = restored; return true;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException || ex is OverflowException || ex is InvalidOperationException)
            { error = ex.Message; return false; }
        }

        /// <summary>
        /// Only 0 and 1 are accepted, so each boolean has exactly one encoding.
        /// </summary>
        private static bool Flag(BinaryReader r)
        {
            byte value = r.ReadByte();
            if (value > 1) throw new InvalidDataException("Noncanonical exploration boolean");
            return value == 1;
        }
        /// <summary>
        /// Null becomes empty and the text is cut to cap UTF-16 units. It is then written as an int
        /// byte count followed by UTF-8 bytes.
        /// </summary>
        private static void Text(BinaryWriter w, string text, int cap)
        {
            if (text == null) text = "";
            text = Cut(text, cap);
            byte[] bytes = Utf8.GetBytes(text);
            w.Write(bytes.Length); w.Write(bytes);
        }
        /// <summary>The first cap characters, one fewer where the cut would split a surrogate pair.</summary>
        internal static string Cut(string text, int cap) =>
            text.Length <= cap ? text : text.Substring(0, char.IsHighSurrogate(text[cap - 1]) ? cap - 1 : cap);
        private static string Text(BinaryReader r, int cap)
        {
            int length = r.ReadInt32();
            // A UTF-16 unit takes at most 3 UTF-8 bytes and a surrogate pair takes 4, so cap × 4
            // bounds any valid text; for the 600 cap that is 2400 bytes. The character count is
            // checked separately after decoding.
            if (length < 0 || length > cap * 4 || length > r.BaseStream.Length - r.BaseStream.Position)
                throw new InvalidDataException("Invalid exploration text");
            string value = Utf8.GetString(r.ReadBytes(length));
            if (value.Length > cap) throw new InvalidDataException("Exploration text too long");
            return value;
        }
    }
}
