/*
 * Converts a companion's campaign state into a bounded binary record sealed with a SHA-256 digest,
 * and reads such records back into CampaignState with limits checked at every step. Encode
 * validates the state, writes an identity header and then every field in a fixed order, and
 * appends the digest. Decode checks the size and digest, reads the fields in that same order,
 * validates the result again, and only then compares the world, npc and owner identity. Decode
 * reports malformed input as a CampaignLoad status. The file also holds the data types the record
 * carries, a policy class deciding when campaign work yields to commands, and a small ring of
 * recent command nonces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CampaignCodec
    {
        public const string Key = "lc_campaign_v1";
        public const string BackupKey = "lc_campaign_backup_v1";
        public const string LedgerNpc = "ledger";
        /// <summary>
        /// Written as the first field of every record, and checked by Decode before anything else
        /// is read.
        /// </summary>
        public const int Magic = 0x4C434350;
        public const int Version = 1;
        /// <summary>
        /// Cap on the whole record, digest included. Decode rejects anything larger, and Encode
        /// refuses to produce it.
        /// </summary>
        public const int MaximumBytes = 48 * 1024;
        /// <summary>
        /// Length of a SHA-256 digest. It is also used as the length cap for the ask code and the
        /// plan fingerprint strings.
        /// </summary>
        public const int DigestBytes = 32;
        /// <summary>
        /// Shorter records are rejected as "size" before any hashing.
        /// </summary>
        public const int MinimumBytes = 80;

        /// <summary>
        /// Refuses a zero world or owner, an empty npc, or an npc over 64 characters, and runs
        /// Validate first, so no record is written that Decode would reject for its values. Any
        /// field added or reordered here must be mirrored in Decode, because the reader relies on
        /// position alone.
        /// </summary>
        public static byte[] Encode(CampaignState state, long world, string npc, long owner)
        {
            if (state == null) throw new ArgumentNullException("state");
            if (world == 0 || owner == 0 || string.IsNullOrEmpty(npc) || npc.Length > 64)
                throw new InvalidDataException("Invalid campaign identity");
            string why;
            if (!Validate(state, out why)) throw new InvalidDataException("Invalid campaign record: " + why);
            using (var body = new MemoryStream())
            {
                // The writer is told to leave the stream open, so that after the writer is
                // disposed (which flushes it) the digest can still be appended to the same
                // MemoryStream.
                using (var w = new BinaryWriter(body, System.Text.Encoding.UTF8, true))
                {
                    w.Write(Magic); w.Write(Version); w.Write(world); w.Write(npc); w.Write(owner);
                    w.Write((byte)state.Status); w.Write((byte)state.Pause); w.Write((byte)state.Block);
                    w.Write(state.Current); w.Write(state.Clock); w.Write(state.ActiveSeconds);
                    w.Write(state.Extensions); w.Write(state.Replans); w.Write(state.Deaths); w.Write(state.Regressions);
                    w.Write(state.SafetyLevel); w.Write(state.PrepareLoops); w.Write(state.Epoch); w.Write(state.StartedUtcTicks); w.Write(state.RoleReturned);
                    WriteList(w, state.Banned);
                    WriteMap(w, state.DeathsByPhase);
                    WriteMap(w, state.RegressionsByPhase);
                    WriteMap(w, state.BeginsByPhase);
                    // Board entries are written in the order the board enumerates them. Decode
                    // rejects more than 32 entries.
                    w.Write((byte)state.Board.Count);
                    foreach (var entry in state.Board.Entries)
                    {
                        w.Write(entry.Key); w.Write(entry.Value);
                        var at = entry.Point;
                        w.Write(at.Known);
                        w.Write(at.X); w.Write(at.Y); w.Write(at.Z);
                    }
                    var ask = state.Ask; w.Write(ask != null);
                    // The ask fields are written only behind the presence flag, in the order
                    // Decode's object initializer reads them back.
                    if (ask != null) { w.Write((byte)ask.Block); w.Write((byte)ask.PhaseKind); w.Write(ask.Subject); w.Write(ask.Item); w.Write(ask.Amount); w.Write(ask.Text); w.Write(ask.Code); }
                    var plan = state.Plan; w.Write(plan != null);
                    if (plan != null) WritePlan(w, plan);
                }
                var bytes = body.ToArray();
                // The size limit is checked before hashing. For example, a 49,120-byte body plus
                // 32 digest bytes is exactly 48 KiB and passes, while 49,121 throws.
                if (bytes.Length + DigestBytes > MaximumBytes) throw new InvalidDataException("Campaign record too large");
                // The stream position is still at the end of the body, so the digest is appended
                // after it. The returned array is the body followed by its hash.
                using (var hash = SHA256.Create()) { var sum = hash.ComputeHash(bytes); body.Write(sum, 0, sum.Length); }
                return body.ToArray();
            }
        }

        /// <summary>
        /// The order of checks decides the status. A null input gives Missing; a bad size, digest,
        /// magic or layout gives Corrupt; another schema version gives Unsupported. A record that
        /// parses and validates but carries a different world, npc or owner gives Foreign, so
        /// another body's valid record is reported as foreign rather than as damaged.
        /// </summary>
        public static CampaignLoad Decode(byte[] bytes, long world, string npc, long owner)
        {
            if (bytes == null) return new CampaignLoad(CampaignLoadStatus.Missing, null, "");
            if (bytes.Length < MinimumBytes || bytes.Length > MaximumBytes) return Bad("size");
            try
            {
                // The last DigestBytes bytes are the stored hash, and everything before them is
                // the body it covers.
                var end = bytes.Length - DigestBytes;
                using (var hash = SHA256.Create())
                {
                    var sum = hash.ComputeHash(bytes, 0, end);
                    int diff = 0;
                    // Every byte is folded into diff before deciding, so the loop does the same
                    // work whatever position the first mismatch is at.
                    for (int i = 0; i < DigestBytes; i++) diff |= sum[i] ^ bytes[end + i];
                    if (diff != 0) return Bad("checksum");
                }
                // The reader only sees the body, so reading past the fields throws
                // EndOfStreamException instead of consuming digest bytes.
                using (var stream = new MemoryStream(bytes, 0, end, false))
                using (var r = new BinaryReader(stream, System.Text.Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magic) return Bad("magic");
                    var version = r.ReadInt32();
                    // A different version stops reading here, because the rest of the layout is
                    // only known for Version.
                    if (version != Version) return new CampaignLoad(CampaignLoadStatus.Unsupported, null, "schema " + version);
                    long recordWorld = r.ReadInt64();
                    string recordNpc = r.ReadString();
                    long recordOwner = r.ReadInt64();
                    if (recordNpc.Length > 64) return Bad("npc");
                    var state = new CampaignState();
                    state.Status = (CampaignStatus)r.ReadByte();
                    state.Pause = (CampaignPause)r.ReadByte();
                    state.Block = (CampaignBlock)r.ReadByte();
                    state.Current = r.ReadInt32();
                    state.Clock = r.ReadDouble();
                    state.ActiveSeconds = r.ReadDouble();
                    state.Extensions = r.ReadInt32();
                    state.Replans = r.ReadInt32();
                    state.Deaths = r.ReadInt32();
                    state.Regressions = r.ReadInt32();
                    state.SafetyLevel = r.ReadInt32();
                    state.PrepareLoops = r.ReadInt32();
                    state.Epoch = r.ReadInt32();
                    state.StartedUtcTicks = r.ReadInt64();
                    state.RoleReturned = r.ReadBoolean();
                    // Banned holds at most 64 names of at most 96 characters each. Violations
                    // throw InvalidDataException, which the catch below turns into Corrupt.
                    ReadList(r, state.Banned, 64, 96);
                    ReadMap(r, state.DeathsByPhase);
                    ReadMap(r, state.RegressionsByPhase);
                    ReadMap(r, state.BeginsByPhase);
                    int boardCount = r.ReadByte();
                    if (boardCount > 32) return Bad("board");
                    for (int i = 0; i < boardCount; i++)
                    {
                        string key = r.ReadString();
                        string value = r.ReadString();
                        bool known = r.ReadBoolean();
                        float x = r.ReadSingle();
                        float y = r.ReadSingle();
                        float z = r.ReadSingle();
                        if (key.Length == 0 || key.Length > 96 || value.Length > 160)
                            return Bad("board entry");
                        // A board entry is also refused if the board's Set refuses it. Point
                        // coordinates are kept only when the stored flag says the point was known.
                        if (!state.Board.Set(key, value, known ? new CampaignPoint(x, y, z) : CampaignPoint.Unknown))
                            return Bad("board entry");
                    }
                    if (r.ReadBoolean())
                    {
                        state.Ask = new CampaignAsk { Block = (CampaignBlock)r.ReadByte(), PhaseKind = (CampaignPhaseKind)r.ReadByte(), Subject = r.ReadString(), Item = r.ReadString(), Amount = r.ReadInt32(), Text = r.ReadString(), Code = r.ReadString() };
                        // The ask's strings are length-checked after reading. The code string is
                        // capped at DigestBytes.
                        if (state.Ask.Subject.Length > 96 || state.Ask.Item.Length > 96 || state.Ask.Text.Length > 200 || state.Ask.Code.Length > DigestBytes)
                            return Bad("ask");
                    }
                    if (r.ReadBoolean())
                    {
                        string why;
                        state.Plan = ReadPlan(r, out why);
                        // ReadPlan reports header or count limits as null with a reason. Limits
                        // inside nested lists throw instead and reach the catch.
                        if (state.Plan == null) return Bad("plan: " + why);
                    }
                    // Every body byte must be consumed. Leftover bytes mean the layout does not
                    // match, even when the digest matched.
                    if (stream.Position != end) return Bad("trailing data");
                    string values;
                    if (!Validate(state, out values)) return Bad("values: " + values);
                    if (recordWorld != world || recordNpc != npc || recordOwner != owner)
                        return new CampaignLoad(CampaignLoadStatus.Foreign, null, "identity");
                    return new CampaignLoad(CampaignLoadStatus.Ok, state, "");
                }
            }
            catch (Exception x) when (x is IOException || x is ArgumentException || x is OverflowException || x is InvalidDataException || x is FormatException || x is InvalidCastException)
            {
                return Bad(x.GetType().Name);
            }
        }

        private static CampaignLoad Bad(string reason) { return new CampaignLoad(CampaignLoadStatus.Corrupt, null, reason); }

        /// <summary>
        /// Byte-for-byte equality. It is false if either array is null, so two nulls do not count
        /// as the same.
        /// </summary>
        public static bool Same(byte[] a, byte[] b) { return a != null && b != null && a.AsSpan().SequenceEqual(b); }

        /// <summary>
        /// Expects a non-null state; Encode checks for null before calling. The checks are chained,
        /// so why names only the first failing category and later checks are skipped. The state is
        /// valid when why stays empty.
        /// </summary>
        public static bool Validate(CampaignState s, out string why)
        {
            why = "";
            if (!Enum.IsDefined(typeof(CampaignStatus), s.Status) || !Enum.IsDefined(typeof(CampaignPause), s.Pause) || !Enum.IsDefined(typeof(CampaignBlock), s.Block)) why = "enum";
            else if (!Good(s.Clock) || !Good(s.ActiveSeconds)) why = "clock";
            else if (s.Extensions < 0 || s.Extensions > 3 || s.Replans < 0 || s.Replans > 100000 || s.Deaths < 0 || s.Deaths > 1000 || s.Regressions < 0 || s.Regressions > 100000 || s.SafetyLevel < 0 || s.SafetyLevel > 3 || s.PrepareLoops < 0 || s.PrepareLoops > 100 || s.Epoch < 0) why = "counter";
            else if (s.StartedUtcTicks < 0) why = "ticks";
            else if (s.Status != CampaignStatus.Idle && s.Plan == null) why = "plan missing";
            else if (s.Status == CampaignStatus.Idle && s.Plan != null) why = "plan without campaign";
            else if (s.Status == CampaignStatus.Paused && s.Pause == CampaignPause.None || s.Status != CampaignStatus.Paused && s.Pause != CampaignPause.None && s.Status != CampaignStatus.NeedHelp) why = "pause";
            else if (s.Banned.Count > 64 || s.Banned.Any(b => b.Length == 0 || b.Length > 96)) why = "banned";
            else if (s.Plan != null)
            {
                // Current may be -1, which is allowed whenever a plan exists, or any valid phase
                // index.
                if (s.Current < -1 || s.Current >= s.Plan.Phases.Count) why = "current";
                else if (!ValidatePlan(s.Plan, out var planWhy)) why = "plan: " + planWhy;
            }
            return why.Length == 0;
        }

        /// <summary>
        /// Accepts only finite values from 0 to one billion. Both NaN and negative times fail.
        /// </summary>
        private static bool Good(double v) { return !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0 && v <= 1000000000; }

        /// <summary>
        /// Checks the plan's structure phase by phase and stops at the first bad phase, putting its
        /// index in the reason. The fingerprint is recomputed only after all structural checks
        /// pass.
        /// </summary>
        private static bool ValidatePlan(CampaignPlan plan, out string why)
        {
            why = "";
            if (!plan.Valid) why = "invalid";
            else if (plan.Targets.Count > 8 || plan.TargetName.Length > 160 || plan.Generation < 0 || plan.Revision < 0 || plan.Owner == 0) why = "header";
            else if (plan.Delivery > 2 || !Enum.IsDefined(typeof(CampaignKind), plan.Kind)) why = "delivery";
            else if (plan.Targets.Any(t => t.Item.Length == 0 || t.Item.Length > 96 || t.Amount < 1 || t.Amount > 100000 || !Enum.IsDefined(typeof(CampaignTargetKind), t.Kind) || t.Level < 0 || t.Level > 16)) why = "target";
            else
            {
                for (int i = 0; i < plan.Phases.Count; i++)
                {
                    var p = plan.Phases[i];
                    // A phase's Index must equal its position in the list, so an index can be used
                    // directly to look a phase up.
                    if (p.Index != i) { why = "index " + i; break; }
                    if (!Enum.IsDefined(typeof(CampaignPhaseKind), p.Kind) || p.Kind == CampaignPhaseKind.None ||
                        !Enum.IsDefined(typeof(CampaignPhaseState), p.State) || !Enum.IsDefined(typeof(CampaignBlock), p.Block) ||
                        !Enum.IsDefined(typeof(CampaignRisk), p.Risk)) { why = "enum " + i; break; }
                    if (p.Subjects.Count > 8 || p.Subjects.Any(x => x.Length > 96) || p.Item.Length > 96 || p.Where.Length > 96 || p.Why.Length > 160 || p.BlockDetail.Length > 160)
                    { why = "text " + i; break; }
                    if (p.Amount < 1 || p.Amount > 100000 || p.AmountDone < 0 || p.AmountDone > 100000 || p.Attempts < 0 || p.Attempts > 64 || !Good(p.ActiveSeconds) || p.BudgetSeconds < 0 || p.BudgetSeconds > 21600 || float.IsNaN(p.MaxDistance) || p.MaxDistance < 0 || p.MaxDistance > 10000)
                    { why = "number " + i; break; }
                    if (p.Needs.Count > 8 || p.Wants.Count > 8 || p.Needs.Any(n => !n.Valid) || p.Wants.Any(n => !n.Valid)) { why = "needs " + i; break; }
                    // Dependencies may only point to earlier phases (d < i), so the dependency
                    // graph is ordered and cannot contain a cycle.
                    if (p.DependsOn.Count > 8 || p.DependsOn.Any(d => d < 0 || d >= i) || p.Routes.Count > 8 || p.Routes.Any(x => x.Length == 0 || x.Length > 96)) { why = "deps " + i; break; }
                }
            }
            // A plan whose fields changed without its Fingerprint being recomputed by
            // CampaignPlanner fails here.
            if (why.Length == 0 && CampaignPlanner.Fingerprint(plan) != plan.Fingerprint) why = "fingerprint";
            return why.Length == 0;
        }

        /// <summary>
        /// Must stay field-for-field aligned with ReadPlan. Counts and dependency indices are
        /// written as single bytes, and Decode enforces its own caps on them.
        /// </summary>
        private static void WritePlan(BinaryWriter w, CampaignPlan p)
        {
            w.Write(p.Id); w.Write(p.Generation); w.Write(p.Revision); w.Write(p.Owner); w.Write((byte)p.Kind);
            w.Write(p.TargetName); w.Write(p.Fingerprint); w.Write(p.KnowledgeFingerprint); w.Write(p.CreatedUtcTicks); w.Write(p.Delivery);
            w.Write((byte)p.Targets.Count);
            foreach (var target in p.Targets) { w.Write(target.Item); w.Write(target.Amount); w.Write((byte)target.Kind); w.Write(target.Mode); w.Write(target.Level); }
            w.Write((byte)p.Phases.Count);
            foreach (var x in p.Phases)
            {
                w.Write(x.Index); w.Write((byte)x.Kind); WriteList(w, x.Subjects); w.Write(x.Item); w.Write(x.Amount); w.Write(x.AmountDone);
                w.Write(x.Where); w.Write(x.Why); WriteNeeds(w, x.Needs); WriteNeeds(w, x.Wants); w.Write((byte)x.DependsOn.Count);
                foreach (int d in x.DependsOn) w.Write((byte)d);
                w.Write((byte)x.Risk); w.Write(x.BudgetSeconds); w.Write(x.MaxDistance); w.Write((byte)x.State); w.Write((byte)x.Block);
                w.Write(x.BlockDetail); w.Write(x.Attempts); w.Write(x.ActiveSeconds); w.Write(x.Optional); WriteList(w, x.Routes); w.Write(x.Bootstrap);
            }
        }

        /// <summary>
        /// Returns null with a reason when a header string or the target, phase or dependency count
        /// is over its cap. Nested subject, route and need lists throw InvalidDataException
        /// instead, so callers must handle both outcomes. The value ranges are checked later by
        /// ValidatePlan.
        /// </summary>
        private static CampaignPlan ReadPlan(BinaryReader r, out string why)
        {
            why = "";
            var plan = new CampaignPlan { Id = r.ReadString(), Generation = r.ReadInt32(), Revision = r.ReadInt32(), Owner = r.ReadInt64(), Kind = (CampaignKind)r.ReadByte(), TargetName = r.ReadString(), Fingerprint = r.ReadString(), KnowledgeFingerprint = r.ReadString(), CreatedUtcTicks = r.ReadInt64(), Delivery = r.ReadByte() };
            if (plan.Id.Length > 96 || plan.TargetName.Length > 160 || plan.Fingerprint.Length > DigestBytes || plan.KnowledgeFingerprint.Length > 128) { why = "header"; return null; }
            int tc = r.ReadByte();
            if (tc > 8) { why = "targets"; return null; }
            for (int i = 0; i < tc; i++) plan.Targets.Add(new CampaignTarget { Item = r.ReadString(), Amount = r.ReadInt32(), Kind = (CampaignTargetKind)r.ReadByte(), Mode = r.ReadByte(), Level = r.ReadInt32() });
            int count = r.ReadByte();
            // At most 64 phases, matching the limit in CampaignPlan.Valid.
            if (count > 64) { why = "phases"; return null; }
            for (int i = 0; i < count; i++)
            {
                var p = new CampaignPhase { Index = r.ReadInt32(), Kind = (CampaignPhaseKind)r.ReadByte() };
                ReadList(r, p.Subjects, 8, 96);
                p.Item = r.ReadString(); p.Amount = r.ReadInt32(); p.AmountDone = r.ReadInt32(); p.Where = r.ReadString(); p.Why = r.ReadString();
                ReadNeeds(r, p.Needs); ReadNeeds(r, p.Wants);
                int dc = r.ReadByte(); if (dc > 8) { why = "deps"; return null; }
                for (int j = 0; j < dc; j++) p.DependsOn.Add(r.ReadByte());
                p.Risk = (CampaignRisk)r.ReadByte(); p.BudgetSeconds = r.ReadInt32(); p.MaxDistance = r.ReadSingle();
                p.State = (CampaignPhaseState)r.ReadByte(); p.Block = (CampaignBlock)r.ReadByte(); p.BlockDetail = r.ReadString();
                p.Attempts = r.ReadInt32(); p.ActiveSeconds = r.ReadDouble(); p.Optional = r.ReadBoolean();
                ReadList(r, p.Routes, 8, 96); p.Bootstrap = r.ReadBoolean();
                plan.Phases.Add(p);
            }
            return plan;
        }

        private static void WriteNeeds(BinaryWriter w, List<CampaignNeed> needs)
        {
            w.Write((byte)needs.Count);
            foreach (var n in needs) { w.Write((byte)n.Kind); w.Write(n.Id); w.Write(n.Amount); }
        }

        /// <summary>
        /// Allows at most 8 needs and throws otherwise. The range of each need is left to
        /// CampaignNeed.Valid, which ValidatePlan checks.
        /// </summary>
        private static void ReadNeeds(BinaryReader r, List<CampaignNeed> needs)
        {
            int count = r.ReadByte(); if (count > 8) throw new InvalidDataException("needs");
            for (int i = 0; i < count; i++) needs.Add(new CampaignNeed((CampaignNeedKind)r.ReadByte(), r.ReadString(), r.ReadInt32()));
        }

        private static void WriteList(BinaryWriter w, List<string> list)
        {
            w.Write((byte)list.Count);
            foreach (var item in list) w.Write(item);
        }

        /// <summary>
        /// Throws InvalidDataException if the count exceeds maximum or any string exceeds
        /// maximumLength, so a bad list aborts the whole decode.
        /// </summary>
        private static void ReadList(BinaryReader r, List<string> list, int maximum, int maximumLength)
        {
            int count = r.ReadByte(); if (count > maximum) throw new InvalidDataException("list");
            for (int i = 0; i < count; i++) { var item = r.ReadString(); if (item.Length > maximumLength) throw new InvalidDataException("item"); list.Add(item); }
        }

        private static void WriteMap(BinaryWriter w, Dictionary<string, int> map)
        {
            w.Write((byte)map.Count);
            // Entries are written in ordinal key order, so equal maps always produce identical
            // bytes whatever the dictionary's enumeration order. This keeps the digest and Same
            // comparisons stable.
            foreach (var entry in map.OrderBy(k => k.Key, StringComparer.Ordinal)) { w.Write(entry.Key); w.Write(entry.Value); }
        }

        private static void ReadMap(BinaryReader r, Dictionary<string, int> map)
        {
            // Keys must be 1 to 200 characters and values 0 to 100000, with at most 64 entries. A
            // repeated key overwrites the earlier value instead of failing.
            int count = r.ReadByte();
            if (count > 64) throw new InvalidDataException("map");
            for (int i = 0; i < count; i++)
            {
                string key = r.ReadString();
                int value = r.ReadInt32();
                if (key.Length == 0 || key.Length > 200 || value < 0 || value > 100000)
                    throw new InvalidDataException("map entry");
                map[key] = value;
            }
        }
    }

    public static class CampaignCommandWatch
    {
        /// <summary>
        /// None never yields. ChainItem, Craft and Brew yield to any command mode. Every other kind
        /// yields only to modes that CommanderPolicy classes as movement.
        /// </summary>
        public static bool Yields(CampaignPhaseKind kind, int commandedMode)
        {
            switch (kind)
            {
                case CampaignPhaseKind.None: return false;
                case CampaignPhaseKind.ChainItem:
                case CampaignPhaseKind.Craft:
                case CampaignPhaseKind.Brew: return true;
                default: return CommanderPolicy.ClassifyMode(commandedMode) == CommandClass.Movement;
            }
        }

        /// <summary>
        /// A negative seenCommand means no command has been recorded, so nothing yields. Otherwise
        /// it yields only when the stamp differs from the one seen and the mode is a movement
        /// command.
        /// </summary>
        public static bool CampYields(long seenCommand, long stamp, int mode)
        {
            return seenCommand >= 0 && stamp != seenCommand && CommanderPolicy.ClassifyMode(mode) == CommandClass.Movement;
        }

        public static bool ResumeGoesToGoal(bool goalOpen, bool goalActive, CampaignStatus status, CampaignPause pause)
        {
            // Resume goes to an open, inactive goal only while the campaign is running or is
            // paused specifically by a new command.
            return goalOpen && !goalActive && (status == CampaignStatus.Running || status == CampaignStatus.Paused && pause == CampaignPause.NewCommand);
        }

        public static bool AutoWorkYields(bool campaignRunning, bool goalOpen, bool goalActive)
        {
            return campaignRunning || (goalOpen && goalActive);
        }

        public static bool CampaignOwnsBody(bool open, CampaignStatus status, bool hasActiveExecutor, CampaignBlock waiting)
        {
            // The campaign controls the body only while open and running, and only when an
            // executor is active or nothing is being waited on.
            return open && status == CampaignStatus.Running && (hasActiveExecutor || waiting == CampaignBlock.None);
        }
    }

    /// <summary>Bounded record of commands issued by this body.</summary>
    public sealed class OwnCommandRing
    {
        /// <summary>
        /// Fixed capacity. Once full, each new nonce overwrites the oldest slot.
        /// </summary>
        public const int Size = 8;
        /// <summary>
        /// Zero marks an empty slot, so zero is never recorded and never reported as present.
        /// </summary>
        private readonly long[] nonces = new long[Size];
        private int next;
        /// <summary>
        /// Duplicates are ignored without advancing next. For example, after noting nonces 1
        /// through 9, slot 0 holds 9 and nonce 1 is no longer found.
        /// </summary>
        public void Note(long nonce)
        {
            if (nonce == 0 || Contains(nonce)) return;
            nonces[next] = nonce; next = (next + 1) % Size;
        }
        public bool Contains(long nonce)
        {
            if (nonce == 0) return false;
            for (int i = 0; i < Size; i++) if (nonces[i] == nonce) return true;
            return false;
        }
    }

    public sealed class CampaignNeed
    {
        public CampaignNeedKind Kind;
        public string Id = "";
        public int Amount;
        public CampaignNeed() { }
        public CampaignNeed(CampaignNeedKind kind, string id, int amount) { Kind = kind; Id = id ?? ""; Amount = amount; }
        /// <summary>
        /// Kind must not be None, the id is at most 96 characters and the amount is 0 to 100000.
        /// ValidatePlan rejects a plan if any need or want fails this check.
        /// </summary>
        public bool Valid { get { return Kind != CampaignNeedKind.None && Id.Length <= 96 && Amount >= 0 && Amount <= 100000; } }
        /// <summary>
        /// Uses the invariant culture so the amount prints the same on every locale.
        /// </summary>
        public override string ToString() { return Kind + ":" + Id + ":" + Amount.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public sealed class CampaignPhase
    {
        /// <summary>
        /// Must equal the phase's position in CampaignPlan.Phases, as ValidatePlan checks.
        /// </summary>
        public int Index;
        public CampaignPhaseKind Kind;
        public List<string> Subjects = new List<string>();
        /// <summary>
        /// The first subject, or an empty string when there are none.
        /// </summary>
        public string Primary { get { return Subjects.Count > 0 ? Subjects[0] : ""; } }
        public string Item = "";
        public int Amount = 1;
        public int AmountDone;
        public string Where = "";
        public string Why = "";
        public List<CampaignNeed> Needs = new List<CampaignNeed>();
        /// <summary>
        /// Indices of earlier phases only. Encode stores each one as a single byte.
        /// </summary>
        public List<int> DependsOn = new List<int>();
        public List<CampaignNeed> Wants = new List<CampaignNeed>();
        public CampaignRisk Risk;
        public int BudgetSeconds;
        public float MaxDistance;
        public CampaignPhaseState State;
        public CampaignBlock Block;
        public List<string> Routes = new List<string>();
        public string BlockDetail = "";
        public int Attempts;
        public double ActiveSeconds;
        public bool Bootstrap;
        public bool Optional;
        /// <summary>
        /// Failed and Blocked are not terminal; only Done and Skipped are.
        /// </summary>
        public bool IsTerminal { get { return State == CampaignPhaseState.Done || State == CampaignPhaseState.Skipped; } }
    }

    public sealed class CampaignTarget
    {
        public string Item = "";
        public int Amount = 1;
        public CampaignTargetKind Kind;
        public byte Mode;
        public int Level;
        public CampaignTarget() { }
        /// <summary>
        /// A null item becomes an empty string, which ValidatePlan would reject as a target.
        /// </summary>
        public CampaignTarget(string item, int amount) { Item = item ?? ""; Amount = amount; }
    }

    public sealed class CampaignPlan
    {
        public const int Schema = 1;
        public string Id = "";
        public int Generation;
        public int Revision;
        public long Owner;
        public CampaignKind Kind;
        public string TargetName = "";
        public List<CampaignTarget> Targets = new List<CampaignTarget>();
        public List<CampaignPhase> Phases = new List<CampaignPhase>();
        public string Fingerprint = "";
        public string KnowledgeFingerprint = "";
        public long CreatedUtcTicks;
        /// <summary>
        /// ValidatePlan only accepts values up to 2.
        /// </summary>
        public byte Delivery;
        /// <summary>
        /// Requires an id of 1 to 96 characters, at most 64 phases, a kind other than None, and at
        /// least one target.
        /// </summary>
        public bool Valid { get { return Id.Length > 0 && Id.Length <= 96 && Phases.Count <= 64 && Kind != CampaignKind.None && Targets.Count > 0; } }
    }

    public readonly struct CampaignPhaseProgress
    {
        public CampaignPhaseState State { get; }
        public string Detail { get; }
        public float Fraction { get; }
        public CampaignBlock Block { get; }
        public bool Retryable { get; }
        public string Question { get; }
        public int AmountDone { get; }

        /// <summary>
        /// Normalizes every input. Null strings become empty, a negative amountDone becomes 0, and
        /// fraction is clamped to 0..1 with NaN treated as 0. For example, 1.4 becomes 1 and -0.2
        /// becomes 0.
        /// </summary>
        public CampaignPhaseProgress(CampaignPhaseState state, string detail, float fraction, CampaignBlock block, bool retryable, string question, int amountDone = 0)
        {
            State = state;
            Detail = detail ?? "";
            Fraction = float.IsNaN(fraction) ? 0f : fraction < 0f ? 0f : fraction > 1f ? 1f : fraction;
            Block = block;
            Retryable = retryable;
            Question = question ?? "";
            AmountDone = amountDone < 0 ? 0 : amountDone;
        }

        public static CampaignPhaseProgress Running(string detail, float fraction = 0f, int amountDone = 0)
        {
            return new CampaignPhaseProgress(CampaignPhaseState.Running, detail, fraction, CampaignBlock.None, false, "", amountDone);
        }

        public static CampaignPhaseProgress Done(string detail, int amountDone = 0)
        {
            return new CampaignPhaseProgress(CampaignPhaseState.Done, detail, 1f, CampaignBlock.None, false, "", amountDone);
        }

        public static CampaignPhaseProgress Skipped(string detail)
        {
            return new CampaignPhaseProgress(CampaignPhaseState.Skipped, detail, 1f, CampaignBlock.None, false, "", 0);
        }

        public static CampaignPhaseProgress Blocked(CampaignBlock block, string detail, bool retryable = false, float fraction = 0f, int amountDone = 0)
        {
            // A None block is replaced by Other, so a blocked result always carries a block
            // reason.
            return new CampaignPhaseProgress(CampaignPhaseState.Blocked, detail, fraction, block == CampaignBlock.None ? CampaignBlock.Other : block, retryable, "", amountDone);
        }

        /// <summary>
        /// Reported as the Blocked state with the NeedHelp block. The question becomes the detail
        /// when no detail is given.
        /// </summary>
        public static CampaignPhaseProgress NeedHelp(string question, string detail = "", float fraction = 0f, int amountDone = 0)
        {
            return new CampaignPhaseProgress(CampaignPhaseState.Blocked, detail.Length > 0 ? detail : question, fraction,
                CampaignBlock.NeedHelp, false, question, amountDone);
        }

        public static CampaignPhaseProgress Failed(CampaignBlock block, string detail, bool retryable = false, float fraction = 0f, int amountDone = 0)
        {
            // Like Blocked, this turns None into Other so a failure always names a block.
            return new CampaignPhaseProgress(CampaignPhaseState.Failed, detail, fraction, block == CampaignBlock.None ? CampaignBlock.Other : block, retryable, "", amountDone);
        }
    }

    public readonly struct CampaignPoint
    {
        public bool Known { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public CampaignPoint(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
            // Known is true only if all three coordinates are finite. A point built from any NaN
            // or infinite value is treated as unknown.
            Known = !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z) && !float.IsInfinity(x) && !float.IsInfinity(y) && !float.IsInfinity(z);
        }
        /// <summary>
        /// The default struct has Known false, so it never compares as near anything.
        /// </summary>
        public static CampaignPoint Unknown { get { return default(CampaignPoint); } }
        /// <summary>
        /// Horizontal distance on the X-Z plane, ignoring Y. For example, (0,5,0) to (3,-2,4) gives
        /// 5. If either point is unknown the result is positive infinity, so any maximum-distance
        /// test fails.
        /// </summary>
        public float DistanceTo(CampaignPoint other)
        {
            if (!Known || !other.Known) return float.PositiveInfinity;
            float dx = X - other.X, dz = Z - other.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
        public override string ToString()
        {
            // Prints only X and Z, rounded to whole numbers, or "?" when the point is unknown.
            return Known ? X.ToString("0", CultureInfo.InvariantCulture) + "," + Z.ToString("0", CultureInfo.InvariantCulture) : "?";
        }
    }

    public sealed class CampaignBudgetView
    {
        public float MaxDistanceFromBase;
        public CampaignRisk RiskCeiling;
        /// <summary>
        /// Defaults to unlimited time. The attempts default matches the cap of 64 that ValidatePlan
        /// enforces per phase.
        /// </summary>
        public double SecondsLeft = double.PositiveInfinity;
        public int AttemptsLeft = 64;
    }
}
