/*
 * Builds farm-plot blueprints, holds a companion's farm state and stores that state as a
 * checksummed binary record. FarmSiteBlueprint turns a plot centre and radius into either a fence
 * plan, which ArchGenerator builds, or a set of wood-pole markers checked cell by cell against the
 * terrain. FarmState keeps the granted plot, up to 24 tracked plants and at most one pending
 * planting, and FarmRegistry updates each plant entry from what is observed in the world.
 * FarmStateCodec writes FarmState only after validating it, and reads it back only when the
 * checksum, layout, values and world/NPC identity all match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core {

    public static class FarmSiteBlueprint {
        // Refuses when the complete plot exceeds the fence generator.
        public static ArchGenResult Fence(FarmPoint center, float radius, FarmPoint from, IArchPieceCatalog catalog, IArchTerrain terrain) {
            // Bad input is reported as InvalidSpec before any plan is built; the catalog and
            // terrain are used only once the plan is complete, by ArchGenerator.
            if (!center.Finite || !from.Finite || !FarmRules.ValidRadius(radius))
                return ArchGenResult.Fail(ArchFailure.InvalidSpec, "farm plot", ArchRole.Floor, ArchFamily.Wood);
            FarmFencePlan plan = FarmSite.Fence(center, radius, from);
            if (!plan.Complete) return ArchGenResult.Fail(ArchFailure.TooLarge,
                "the complete plot exceeds the fence generator", ArchRole.Floor, ArchFamily.Wood);
            return ArchGenerator.Generate(plan.Spec, catalog, terrain);
        }

        // Each marker is a single wood pole, moved off its planting point so it
        // does not stand on the soil. A cell that is already used is skipped.
        public static ArchGenResult Markers(FarmPoint center, float radius, float spacing, IArchPieceCatalog catalog, IArchTerrain terrain) {
            // Spacing must lie in 1..3. NaN and infinity are tested first because every comparison
            // with NaN is false, so NaN would slip past the range checks.
            if (!center.Finite || !FarmRules.ValidRadius(radius) || float.IsNaN(spacing) || float.IsInfinity(spacing) || spacing < 1f || spacing > 3f || catalog == null || terrain == null)
                return ArchGenResult.Fail(ArchFailure.InvalidSpec, "farm plot", ArchRole.Floor, ArchFamily.Wood);
            ArchPieceSpec pole;
            // The pole must exist under this name and carry the Pole role; any other catalog entry
            // is refused as MissingPiece.
            if (!catalog.TryGet("wood_pole", out pole) || pole.Role != ArchRole.Pole)
                return ArchGenResult.Fail(ArchFailure.MissingPiece, "wood_pole", ArchRole.Pole, ArchFamily.Wood);
            List<FarmMarker> markers = FarmSite.Markers(center, radius, spacing);
            if (markers.Count == 0) return ArchGenResult.Fail(ArchFailure.InvalidSpec, "no planting rows", ArchRole.Floor, ArchFamily.Wood);
            // The blueprint is a nominal 1×1 fence footprint holding only poles. Its Id is a
            // placeholder until ArchIdentity replaces it at the end.
            ArchBlueprint bp = new ArchBlueprint { Id = "farm-markers", CatalogFingerprint = catalog.Fingerprint,
                Spec = new ArchSpec { Kind = ArchKind.Fence, Axis = 1, Cross = 1, WithInterior = false, WithExterior = false },
                CellsX = 1, CellsZ = 1, Footprint = new bool[1, 1] };
            // Holds the quantized cells that already have a pole, so two markers that round to the
            // same cell yield only one pole.
            HashSet<ValueTuple<int, int>> used = new HashSet<ValueTuple<int, int>>();
            // The nudge scales with the pole's size.
            foreach (FarmMarker marker in markers) {
                float outX = marker.X - center.X, outZ = marker.Z - center.Z;
                // Worked example: spacing 2 and a 0.5×0.5 pole give 2 + 0.5 × 0.25 = 2.125.
                float nudge = spacing + Math.Max(pole.SizeX, pole.SizeZ) * 0.25f;
                // Row starts move back along X; other markers move outward from the centre.
                float sideOffX = marker.Kind == FarmMarkerKind.RowStart
                    ? -nudge : (outX < 0f ? -nudge : nudge);
                // Only a negative offset flips the sign, so a marker level with the centre on an
                // axis is pushed to the positive side. With nudge 2.125, a marker at (cx+4, cz-2)
                // lands at (cx+6.125, cz-4.125).
                float sideOffZ = marker.Kind == FarmMarkerKind.RowStart
                    ? 0f : (outZ < 0f ? -nudge : nudge);
                float px = marker.X + sideOffX, pz = marker.Z + sideOffZ;
                // Positions are taken relative to the plot centre, rounded by ArchGrid and offset
                // by the blueprint's centre cell, so the terrain is queried in blueprint grid
                // cells.
                int qx = bp.CenterXQ + ArchGrid.Round(px - center.X);
                int qz = bp.CenterZQ + ArchGrid.Round(pz - center.Z);
                // Duplicates are dropped before any terrain query, so a skipped marker can never
                // cause a failure.
                if (!used.Add(new ValueTuple<int, int>(qx, qz))) continue; // cell already covered
                int ground;
                // A marker without ground, on water or blocked fails the whole result, not just
                // that marker, so no partial marker set is returned.
                if (!terrain.TryGroundQ(qx, qz, out ground)) return ArchGenResult.Fail(ArchFailure.NoTerrain, "marker terrain", ArchRole.Floor, ArchFamily.Wood);
                if (terrain.IsWater(qx, qz)) return ArchGenResult.Fail(ArchFailure.Water, "marker water", ArchRole.Floor, ArchFamily.Wood);
                if (terrain.IsBlocked(qx, qz)) return ArchGenResult.Fail(ArchFailure.Blocked, "marker blocked", ArchRole.Floor, ArchFamily.Wood);
                // Each piece takes the ground height as Y and a box derived from the pole's pivot
                // and size; Index follows insertion order.
                bp.Pieces.Add(new ArchPiece { Index = bp.Pieces.Count, Prefab = pole.Prefab, Role = pole.Role, Family = pole.Family,
                    Stage = ArchStage.Exterior, X = qx, Y = ground, Z = qz, Spec = pole, Group = "farm-marker", Grounded = true,
                    Box = new ArchBox(qx - pole.PivotX, ground - pole.PivotY, qz - pole.PivotZ, qx - pole.PivotX + pole.SizeX,
                        ground - pole.PivotY + pole.SizeY, qz - pole.PivotZ + pole.SizeZ) });
            }
            // The identity is computed after every piece is added, so it reflects the final piece
            // list.
            bp.Id = ArchIdentity.Of(bp);
            return new ArchGenResult { Blueprint = bp };
        }
    }

    /// <summary>
    /// Mutable inputs for preparing soil. NeedSoil is readonly only as a reference, so callers fill
    /// the list in place.
    /// </summary>
    public sealed class FarmSoilRequest {
        public FarmPoint Center;
        public float Radius;
        public float Spacing;
        public int WantedSpots;
        public readonly List<FarmPoint> NeedSoil = new List<FarmPoint>();
        public bool KeepClear;
        public FarmPoint ClearOf;
    }

    /// <summary>
    /// Immutable snapshot of soil-preparation progress, built through the static factory methods.
    /// </summary>
    public readonly struct FarmSoilProgress {
        public readonly FarmSoilState State;
        public readonly int StepsDone;
        public readonly int StepsTotal;
        public readonly FarmRefusal Blocker;
        public readonly string Detail;
        // True while there is a specific place to move to.
        public readonly bool HasMove;
        public readonly FarmPoint MoveTo;
        public readonly float Stop;
        public FarmSoilProgress(FarmSoilState state, int done, int total, FarmRefusal blocker, string detail, bool hasMove, FarmPoint moveTo, float stop) {
            // A null detail is stored as an empty string, so readers never see null.
            State = state; StepsDone = done; StepsTotal = total; Blocker = blocker; Detail = detail ?? ""; HasMove = hasMove; MoveTo = moveTo; Stop = stop;
        }
        public static FarmSoilProgress Unavailable() { return new FarmSoilProgress(FarmSoilState.Unavailable, 0, 0, FarmRefusal.None, "", false, default(FarmPoint), 0f); }
        public static FarmSoilProgress Working(int done, int total, string detail = "") { return new FarmSoilProgress(FarmSoilState.Working, done, total, FarmRefusal.None, detail, false, default(FarmPoint), 0f); }
        /// <summary>
        /// Only WorkingAt sets HasMove; every other factory leaves MoveTo at its default and Stop
        /// at 0.
        /// </summary>
        public static FarmSoilProgress WorkingAt(int done, int total, FarmPoint moveTo, float stop, string detail = "") { return new FarmSoilProgress(FarmSoilState.Working, done, total, FarmRefusal.None, detail, true, moveTo, stop); }
        /// <summary>
        /// Ready reports the total as both the steps done and the steps total.
        /// </summary>
        public static FarmSoilProgress Ready(int total) { return new FarmSoilProgress(FarmSoilState.Ready, total, total, FarmRefusal.None, "", false, default(FarmPoint), 0f); }
        public static FarmSoilProgress Blocked(FarmRefusal blocker, string detail, int done = 0, int total = 0) { return new FarmSoilProgress(FarmSoilState.Blocked, done, total, blocker, detail, false, default(FarmPoint), 0f); }
    }

    // ZdoUser and ZdoId identify the plant's object.
    public sealed class FarmPlantEntry {
        public long ZdoUser;
        public uint ZdoId;
        public string Sapling = "";
        public string Seed = "";
        public float X, Y, Z;
        public FarmPhase Phase;
        public long Sequence;
        /// <summary>
        /// Counts consecutive observations in which the plant was not found; FarmRegistry.Reconcile
        /// raises and resets it.
        /// </summary>
        public int Missing;
        public FarmPoint Point { get { return new FarmPoint(X, Y, Z); } }
        /// <summary>
        /// Missing is neither copied nor compared by Same, and the codec never stores it, so a copy
        /// or a loaded entry starts at 0.
        /// </summary>
        public FarmPlantEntry Copy() { return new FarmPlantEntry { ZdoUser = ZdoUser, ZdoId = ZdoId, Sapling = Sapling, Seed = Seed,
            X = X, Y = Y, Z = Z, Phase = Phase, Sequence = Sequence }; }
        public bool Same(FarmPlantEntry o) { return ZdoUser == o.ZdoUser && ZdoId == o.ZdoId && Sapling == o.Sapling
            && Seed == o.Seed && X == o.X && Y == o.Y && Z == o.Z && Phase == o.Phase && Sequence == o.Sequence; }
    }

    /// <summary>
    /// A planting held apart from Plants. While it is set, FarmState.Grant refuses to move to a
    /// different plot, and SeedBefore must stay within 0..1,000,000 for the codec to accept it.
    /// </summary>
    public sealed class FarmPending {
        public string Sapling = "";
        public string Seed = "";
        public int SeedBefore;
        public float X, Y, Z;
        public long Sequence;
        public FarmPoint Point { get { return new FarmPoint(X, Y, Z); } }
        public FarmPending Copy() { return new FarmPending { Sapling = Sapling, Seed = Seed, SeedBefore = SeedBefore,
            X = X, Y = Y, Z = Z, Sequence = Sequence }; }
        public bool Same(FarmPending o) { return Sapling == o.Sapling && Seed == o.Seed && SeedBefore == o.SeedBefore
            && X == o.X && Y == o.Y && Z == o.Z && Sequence == o.Sequence; }
    }

    public sealed class FarmState {
        public long World, Commander;
        public string Npc = "";
        public bool Granted, AllowForeign, Faulted;
        // Plot centre x, y, z and radius.
        public float CX, CY, CZ, Radius;
        public long Sequence;
        public int TotalPlanted, TotalHarvested, TotalLost;
        public FarmPending Pending;
        public List<FarmPlantEntry> Plants = new List<FarmPlantEntry>();
        public FarmPoint Center { get { return new FarmPoint(CX, CY, CZ); } }

        /// <summary>
        /// A point counts as inside up to 0.01 beyond the radius, measured with Flat from the
        /// centre. Nothing is inside while no plot is granted.
        /// </summary>
        public bool InPlot(FarmPoint p) { return Granted && p.Finite && p.Flat(Center) <= Radius + 0.01f; }
        /// <summary>
        /// The 24-plant cap matches the codec, which refuses more than 24 entries.
        /// </summary>
        public bool Full { get { return Plants.Count >= 24; } }

        // Granting the same plot again keeps its plants; a different plot starts empty.
        public bool Grant(FarmPoint center, float radius, long commander) {
            if (!center.Finite || !FarmRules.ValidRadius(radius) || commander == 0) return false;
            // Same plot means the centre is within 0.5 by Flat and the radius within 0.01, and the
            // plot is either still granted or still holds plants. For example, a plot at (10,0,10)
            // with radius 6, granted again at (10.3,0,10) with radius 6.005, keeps its plants.
            bool same = Center.Flat(center) <= 0.5f && Math.Abs(Radius - radius) <= 0.01f && (Granted || Plants.Count > 0);
            // A pending planting pins the current plot: a switch to a different plot fails and
            // changes nothing.
            if (Pending != null && !same) return false;
            CX = center.X; CY = center.Y; CZ = center.Z; Radius = radius; Commander = commander; Granted = true;
            // Sequence and the lifetime counters are kept across a plot change; only the plants
            // and AllowForeign are reset.
            if (!same) { AllowForeign = false; Plants.Clear(); }
            return true;
        }
        /// <summary>
        /// Closing keeps the centre, radius and plants, so granting the same plot later restores
        /// them.
        /// </summary>
        public void Close() { Granted = false; AllowForeign = false; }
        public bool Registered(FarmPoint p, string sapling = null) {
            // Matches any entry within 0.35 of p; a null sapling matches every kind.
            return Plants.Any(e => e.Point.Flat(p) <= 0.35f && (sapling == null || e.Sapling == sapling));
        }
        /// <summary>
        /// Returns null when no entry lies within 0.35.
        /// </summary>
        public FarmPlantEntry Find(FarmPoint p) { return Plants.FirstOrDefault(e => e.Point.Flat(p) <= 0.35f); }
        public bool AddPlant(FarmPlantEntry entry) {
            // A second plant within 0.35 of an existing one is refused, whatever its sapling.
            if (entry == null || Full || !entry.Point.Finite || entry.Sapling.Length == 0 || entry.Seed.Length == 0 || Registered(entry.Point)) return false;
            Plants.Add(entry);
            // Capped at 1,000,000, the codec's counter limit, so Encode never rejects this
            // counter.
            TotalPlanted = Math.Min(1000000, TotalPlanted + 1);
            return true;
        }
        public FarmState Copy() {
            FarmState c = new FarmState { World = World, Npc = Npc, Commander = Commander, Granted = Granted, AllowForeign = AllowForeign, Faulted = Faulted,
                CX = CX, CY = CY, CZ = CZ, Radius = Radius, Sequence = Sequence, TotalPlanted = TotalPlanted, TotalHarvested = TotalHarvested,
                TotalLost = TotalLost, Pending = Pending?.Copy() };
            // Plants and Pending are copied element by element, so the copy can be changed without
            // touching this state.
            foreach (FarmPlantEntry e in Plants) c.Plants.Add(e.Copy());
            return c;
        }
        public bool SameAs(FarmState o) {
            if (World != o.World || Npc != o.Npc || Commander != o.Commander || Granted != o.Granted || AllowForeign != o.AllowForeign || Faulted != o.Faulted
                || CX != o.CX || CY != o.CY || CZ != o.CZ || Radius != o.Radius || Sequence != o.Sequence || TotalPlanted != o.TotalPlanted
                || TotalHarvested != o.TotalHarvested || TotalLost != o.TotalLost || Plants.Count != o.Plants.Count) return false;
            if ((Pending == null) != (o.Pending == null) || (Pending != null && !Pending.Same(o.Pending))) return false;
            // Plant order matters: the same plants in a different order are not SameAs.
            for (int i = 0; i < Plants.Count; i++) if (!Plants[i].Same(o.Plants[i])) return false;
            return true;
        }
    }

    public static class FarmRegistry {
        /// <summary>
        /// Updates one entry in place from an observation and reports what happened. It never
        /// removes anything from a list itself.
        /// </summary>
        public static FarmEntryChange Reconcile(FarmPlantEntry entry, FarmObservation o) {
            // Nothing is learned while the zone is unloaded, so the miss count is left alone.
            if (!o.ZoneLoaded) return FarmEntryChange.None;
            if (entry.Phase == FarmPhase.Sapling) {
                if (o.SaplingExists) { entry.Missing = 0; return FarmEntryChange.None; }
                // A sapling that has grown takes over the grown object's id.
                if (o.GrownExists) { entry.Phase = FarmPhase.Grown; entry.ZdoUser = o.GrownUser; entry.ZdoId = o.GrownId; entry.Missing = 0; return FarmEntryChange.Promoted; }
            } else if (o.GrownExists) {
                // A grown entry whose object is found again under a new user/id is rebound to it
                // and reported as Promoted.
                entry.Missing = 0;
                if (entry.ZdoUser != o.GrownUser || entry.ZdoId != o.GrownId) { entry.ZdoUser = o.GrownUser; entry.ZdoId = o.GrownId; return FarmEntryChange.Promoted; }
                return FarmEntryChange.None;
            }
            // Every other case counts as a miss, including a sapling with neither object present.
            // Misses 1 and 2 return Waiting and the third consecutive miss returns Removed.
            entry.Missing++;
            return entry.Missing >= 3 ? FarmEntryChange.Removed : FarmEntryChange.Waiting;
        }
    }

    public static class FarmStateCodec {
        public const string Key = "lc_farm_v1";
        public const int MaximumBytes = 4096;
        /// <summary>
        /// Magic and Schema head every record and must match on load; CounterLimit bounds every
        /// counter.
        /// </summary>
        private const int Magic = 0x4C434652, Schema = 1, CounterLimit = 1000000;

        public static bool TryLoad(byte[] bytes, long world, string npc, out FarmState state, out string error) {
            error = "";
            // No stored bytes means a fresh, empty state for this world and NPC, reported as
            // success.
            if (bytes == null) { state = new FarmState { World = world, Npc = npc }; return true; }
            state = new FarmState();
            // On a caught decode error the out state is an empty FarmState without the world or
            // NPC set. Exception types outside the listed ones propagate.
            try { state = Decode(bytes, world, npc); return true; }
            catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException || ex is IOException || ex is ArgumentException || ex is OverflowException) { error = ex.Message; return false; }
        }

        private static bool FiniteF(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        private static bool BadCounter(int v) { return v < 0 || v > CounterLimit; }
        /// <summary>
        /// Plant and pending names must have 1..40 characters, stricter than the 64 allowed for the
        /// NPC id.
        /// </summary>
        private static bool BadName(string s) { return s == null || s.Length == 0 || s.Length > 40; }
        private static bool BadPoint(float x, float y, float z) { return !FiniteF(x) || !FiniteF(y) || !FiniteF(z); }
        /// <summary>
        /// Returns an empty string when the top-level fields are valid, otherwise a readable
        /// reason. Plants and the pending planting are checked separately by Encode.
        /// </summary>
        public static string Problem(FarmState s) {
            if (s.World == 0) return "world id is 0";
            if (s.Npc.Length == 0 || s.Npc.Length > 64) return "NPC id has " + s.Npc.Length + " characters (1.." + 64 + " allowed)";
            if (BadCounter(s.TotalPlanted) || BadCounter(s.TotalHarvested) || BadCounter(s.TotalLost)) return "a counter is outside 0.." + CounterLimit + " (planted " + s.TotalPlanted + ", harvested " + s.TotalHarvested + ", lost " + s.TotalLost + ")";
            if (s.Sequence < 0) return "sequence " + s.Sequence + " is negative";
            if (!FiniteF(s.CX) || !FiniteF(s.CY) || !FiniteF(s.CZ)) return "the plot centre is not finite";
            if (!FiniteF(s.Radius)) return "the plot radius is not finite";
            if (s.Granted && !FarmRules.ValidRadius(s.Radius)) return "granted plot radius " + s.Radius.ToString("0.##", CultureInfo.InvariantCulture) + " is outside " + 3f + ".." + 12f;
            if (s.Granted && s.Commander == 0) return "a plot is granted but the commander id is 0";
            if (s.Plants.Count > 24) return s.Plants.Count + " plants exceed the limit " + 24;
            return "";
        }

        public static byte[] Encode(FarmState s) {
            string problem = Problem(s); if (problem != "") throw new InvalidDataException("Farm state invalid: " + problem);
            using (MemoryStream ms = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(ms)) {
                w.Write(Magic); w.Write(Schema);
                w.Write(s.World); w.Write(s.Npc); w.Write(s.Commander);
                w.Write(s.Granted); w.Write(s.AllowForeign); w.Write(s.Faulted);
                w.Write(s.CX); w.Write(s.CY); w.Write(s.CZ); w.Write(s.Radius);
                w.Write(s.Sequence); w.Write(s.TotalPlanted); w.Write(s.TotalHarvested); w.Write(s.TotalLost);
                // The count fits in a byte because Problem has already capped it at 24.
                w.Write((byte)s.Plants.Count);
                foreach (FarmPlantEntry e in s.Plants) {
                    if (BadName(e.Sapling) || BadName(e.Seed) || BadPoint(e.X, e.Y, e.Z) || e.Sequence < 0 || !Enum.IsDefined(typeof(FarmPhase), e.Phase)) throw new InvalidDataException("Farm plant invalid");
                    // BinaryWriter writes each string with a length prefix, which is why Decode
                    // reads it back with ReadString.
                    w.Write(e.ZdoUser); w.Write(e.ZdoId); w.Write(e.Sapling); w.Write(e.Seed);
                    w.Write(e.X); w.Write(e.Y); w.Write(e.Z); w.Write((byte)e.Phase); w.Write(e.Sequence);
                }
                w.Write(s.Pending != null);
                if (s.Pending != null) {
                    FarmPending p = s.Pending;
                    if (BadName(p.Sapling) || BadName(p.Seed) || BadPoint(p.X, p.Y, p.Z) || BadCounter(p.SeedBefore) || p.Sequence < 0) throw new InvalidDataException("Farm pending invalid");
                    w.Write(p.Sapling); w.Write(p.Seed); w.Write(p.SeedBefore); w.Write(p.X); w.Write(p.Y); w.Write(p.Z); w.Write(p.Sequence);
                }
                // The FNV-1a hash of everything written so far is appended as the last four bytes.
                // The size limit is checked only afterwards, on the full record.
                w.Flush(); byte[] before = ms.ToArray(); w.Write(Hash(before)); w.Flush(); byte[] all = ms.ToArray();
                if (all.Length > MaximumBytes) throw new InvalidDataException("Farm state limit");
                return all;
            }
        }

        public static FarmState Decode(byte[] bytes, long world, string npc) {
            // Even with an empty NPC string, the fixed fields and the checksum take 70 bytes, so
            // 40 is a loose floor that rejects clearly short input before any read.
            if (bytes.Length < 40 || bytes.Length > MaximumBytes) throw new InvalidDataException("Farm size");
            uint stored = BitConverter.ToUInt32(bytes, bytes.Length - 4);
            byte[] body = new byte[bytes.Length - 4]; Array.Copy(bytes, body, body.Length);
            // The checksum is verified before parsing, so damaged bytes fail here rather than
            // surfacing as odd values.
            if (stored != Hash(body)) throw new InvalidDataException("Farm checksum");
            using (MemoryStream ms = new MemoryStream(body)) using (BinaryReader r = new BinaryReader(ms)) {
                if (r.ReadInt32() != Magic || r.ReadInt32() != Schema) throw new InvalidDataException("Farm schema");
                FarmState s = new FarmState { World = r.ReadInt64(), Npc = r.ReadString(), Commander = r.ReadInt64(),
                    Granted = r.ReadBoolean(), AllowForeign = r.ReadBoolean(), Faulted = r.ReadBoolean() };
                s.CX = r.ReadSingle(); s.CY = r.ReadSingle(); s.CZ = r.ReadSingle(); s.Radius = r.ReadSingle();
                s.Sequence = r.ReadInt64(); s.TotalPlanted = r.ReadInt32(); s.TotalHarvested = r.ReadInt32(); s.TotalLost = r.ReadInt32();
                // Reading past the end of the body throws EndOfStreamException, which TryLoad
                // catches.
                int count = r.ReadByte(); if (count > 24) throw new InvalidDataException("Farm plant count");
                for (int i = 0; i < count; i++) {
                    FarmPlantEntry e = new FarmPlantEntry { ZdoUser = r.ReadInt64(), ZdoId = r.ReadUInt32(), Sapling = r.ReadString(), Seed = r.ReadString(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle() };
                    byte ph = r.ReadByte(); e.Sequence = r.ReadInt64();
                    // Only phase bytes 0 and 1 are accepted.
                    if (ph > 1 || BadName(e.Sapling) || BadName(e.Seed) || BadPoint(e.X, e.Y, e.Z) || e.Sequence < 0) throw new InvalidDataException("Farm plant values");
                    e.Phase = (FarmPhase)ph; s.Plants.Add(e);
                }
                if (r.ReadBoolean()) {
                    FarmPending p = new FarmPending { Sapling = r.ReadString(), Seed = r.ReadString(), SeedBefore = r.ReadInt32(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), Sequence = r.ReadInt64() };
                    if (BadName(p.Sapling) || BadName(p.Seed) || BadPoint(p.X, p.Y, p.Z) || BadCounter(p.SeedBefore) || p.Sequence < 0) throw new InvalidDataException("Farm pending values");
                    s.Pending = p;
                }
                // Bytes left unread after the pending block mean a different layout and are
                // refused.
                if (ms.Position != ms.Length) throw new InvalidDataException("Farm trailing data");
                // A record is only valid for the world and NPC that asked for it.
                if (s.World != world || s.Npc != npc) throw new InvalidDataException("Farm identity");
                // These checks repeat most of Problem's value rules on the decoded state.
                if (s.Npc.Length > 64 || s.Sequence < 0 || BadCounter(s.TotalPlanted) || BadCounter(s.TotalHarvested) || BadCounter(s.TotalLost) || !FiniteF(s.CX) || !FiniteF(s.CY) || !FiniteF(s.CZ) || !FiniteF(s.Radius) || (s.Granted && (!FarmRules.ValidRadius(s.Radius) || s.Commander == 0))) throw new InvalidDataException("Farm values");
                return s;
            }
        }

        /// <summary>
        /// 32-bit FNV-1a: each byte is XORed into the hash, which is then multiplied by the FNV
        /// prime with unsigned wraparound.
        /// </summary>
        private static uint Hash(byte[] bytes) { uint h = 2166136261U; foreach (byte x in bytes) { h ^= x; h *= 16777619U; } return h; }
    }
}
