using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Plans a wall that closes an EXISTING base (the homes, bed, forge, chest and workbench already
    /// standing), never an arbitrary grid.
    ///
    /// It works from what the base says about itself: the player's own ward around the anchor, or
    /// failing that a chain of their pieces grown from the piece nearest the anchor. From the base's
    /// footprint it derives ONE enclosing rectangle, turned to the base's dominant yaw, so every piece
    /// sits inside it with its clearance. Each side is cut into modules of the style's length; each
    /// module becomes a wall, a gap, a covered stretch or the gate.
    ///
    /// A stretch already standing under an existing fortification counts as covered and is not built
    /// again.
    /// </summary>
    public static class BaseFortPlanner
    {
        public const float DefaultWardRadius = 32f;
        /// The furthest the seed piece may stand from the anchor.
        public const float SeedRadius = 16f;
        /// Adjacent base pieces within this count as one structure — the connectivity walk.
        public const float LinkMetres = 8f;
        /// <summary>
        /// This bounds the connectivity walk from the seed and the distance of any door or portal
        /// pulled in from the centre.
        /// </summary>
        public const float MaxBaseRadius = 40f;
        /// <summary>
        /// A plan whose side would exceed this, after rounding and inclusion, is refused as too
        /// large.
        /// </summary>
        public const float MaxSide = 72f;
        /// <summary>
        /// The shortest side, so even a single piece gets at least a 6 m square.
        /// </summary>
        public const float MinSide = 6f;
        /// A wall piece stands this far from an ordinary base piece.
        public const float StructureClearance = 2.5f;
        /// The clearance kept around a door.
        public const float DoorClearance = 3.5f;
        /// A live portal is larger than a door and keeps a wider clearance.
        public const float PortalClearance = 4.5f;
        public const float StationClearance = 3f;
        public const float FireClearance = 3f;
        /// An existing fortification this close to a slot already covers it.
        public const float CoverMetres = 1.2f;
        /// The most the ground may rise along a log module.
        public const float MaxStakeRise = 1f;
        /// The most the ground may rise along a stone module.
        public const float MaxStoneRise = 0.75f;
        /// <summary>
        /// The most the ground may rise along the module chosen for the gate.
        /// </summary>
        public const float MaxGateRise = 0.5f;
        /// The largest share of all slots that may be gaps.
        public const float MaxGapShare = 0.34f;
        /// <summary>
        /// At least this share of covered slots refuses the plan as already walled.
        /// </summary>
        public const float AlreadyWalledShare = 0.7f;
        /// The drainage ditch runs this far outside the wall.
        public const float DitchOffset = 2.5f;
        /// <summary>
        /// Spacing between ditch cells along the widened ring.
        /// </summary>
        public const float DitchSpacing = 2f;
        /// No ditch is dug within this distance of the gate's front, so the gate keeps its approach.
        public const float GateCauseway = 3f;
        /// Pieces the enclosure grows, at most this many rounds, to reach a door or portal whose own
        /// clearance the wall would breach — a chain of pieces shares no single radius.
        public const int MaxIncludeRounds = 3;

        public static float ModuleOf(BaseFortStyle style)
        {
            // Stone modules are 4 m long and every other style's are 2 m. Every side is a whole
            // number of these.
            return style == BaseFortStyle.Stone ? 4f : 2f;
        }

        public static float MaxRiseOf(BaseFortStyle style)
        {
            return style == BaseFortStyle.Stone ? MaxStoneRise : MaxStakeRise;
        }

        public static float ClearanceOf(BaseFortKind kind)
        {
            switch (kind)
            {
                case BaseFortKind.Door: return DoorClearance;
                case BaseFortKind.Portal: return PortalClearance;
                case BaseFortKind.Station: return StationClearance;
                case BaseFortKind.Fire: return FireClearance;
                default: return StructureClearance;
            }
        }

        /// Which pieces stand on a wall module, with their offset along the module and their height.
        /// A stone module stacks two wall pieces, one at one metre and one at three.
        public static List<BaseFortModulePiece> WallModule(BaseFortStyle style)
        {
            var module = new List<BaseFortModulePiece>();
            if (style == BaseFortStyle.SharpStakes)
            {
                module.Add(new BaseFortModulePiece
                {
                    Def = BaseFortCatalog.SharpStakes,
                    Along = 0f,
                    Up = BaseFortCatalog.SharpStakes.PivotYMetres,
                });
            }
            else if (style == BaseFortStyle.Stone)
            {
                module.Add(new BaseFortModulePiece { Def = BaseFortCatalog.StoneWall, Along = 0f, Up = 1f });
                module.Add(new BaseFortModulePiece { Def = BaseFortCatalog.StoneWall, Along = 0f, Up = 3f });
            }
            else
            {
                module.Add(new BaseFortModulePiece { Def = BaseFortCatalog.StakeWall, Along = 0f, Up = 0f });
            }
            return module;
        }

        /// Sharp stakes have no gate; a stone gate sits beside a column of four stone blocks; any other
        /// style places the gate alone in the middle of the module.
        public static List<BaseFortModulePiece> GateModule(BaseFortStyle style)
        {
            var module = new List<BaseFortModulePiece>();
            if (style == BaseFortStyle.SharpStakes)
            {
                return module;
            }
            if (style == BaseFortStyle.Stone)
            {
                module.Add(new BaseFortModulePiece { Def = BaseFortCatalog.Gate, Along = -1f, Up = BaseFortCatalog.Gate.PivotYMetres });
                for (var i = 0; i < 4; i++)
                {
                    module.Add(new BaseFortModulePiece { Def = BaseFortCatalog.StoneBlock, Along = 1f, Up = 0.5f + i });
                }
                return module;
            }
            module.Add(new BaseFortModulePiece { Def = BaseFortCatalog.Gate, Along = 0f, Up = BaseFortCatalog.Gate.PivotYMetres });
            return module;
        }

        /// Local footprint coordinates → world, rotated by the footprint's yaw around its centre.
        public static void ToWorld(float cx, float cz, float yawDegrees, float lx, float lz,
            out float wx, out float wz)
        {
            var a = yawDegrees * Math.PI / 180.0;
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);
            // This is the exact inverse of ToLocal. For example, at a yaw of 90, local +x maps to
            // world −z.
            wx = cx + lx * (float)ca + lz * (float)sa;
            wz = cz - lx * (float)sa + lz * (float)ca;
        }

        public static void ToLocal(float cx, float cz, float yawDegrees, float wx, float wz,
            out float lx, out float lz)
        {
            var a = yawDegrees * Math.PI / 180.0;
            var ca = Math.Cos(a);
            var sa = Math.Sin(a);
            var dx = wx - cx;
            var dz = wz - cz;
            lx = dx * (float)ca - dz * (float)sa;
            lz = dx * (float)sa + dz * (float)ca;
        }

        static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        // -----------------------------------------------------------------
        // The enclosure
        // -----------------------------------------------------------------

        /// <summary>
        /// Decides which of the player's pieces this plan concerns — those inside the player's ward
        /// around the anchor, or the structure joined to the piece nearest the anchor. Fortifications
        /// are never part of the base.
        /// </summary>
        public static List<BaseFortPiece> DetectBase(BaseFortRequest request, out bool wardBase)
        {
            wardBase = false;
            // Other players' pieces, fortifications and pieces at non-finite positions are never
            // part of the base.
            var mine = request.Pieces.Where(p => p != null && p.Mine
                && p.Kind != BaseFortKind.Fortification && !BaseFortCatalog.IsFortification(p.Prefab)
                && Finite(p.X) && Finite(p.Z)).ToList();
            var enclosed = new List<BaseFortPiece>();
            if (mine.Count == 0)
            {
                return enclosed;
            }

            // The ward is the player's word, and it wins: the nearest of the player's wards that
            // reaches the anchor.
            BaseFortWard ward = null;
            var wardDistance = float.MaxValue;
            foreach (var w in request.Wards)
            {
                if (w == null || !w.Mine || !Finite(w.X) || !Finite(w.Z) || w.Radius <= 0f) { continue; }
                var d = Flat(w.X, w.Z, request.AnchorX, request.AnchorZ);
                // Among the player's wards that reach the anchor, the nearest wins.
                if (d <= w.Radius && d < wardDistance) { wardDistance = d; ward = w; }
            }
            if (ward != null)
            {
                foreach (var p in mine)
                {
                    if (Flat(p.X, p.Z, ward.X, ward.Z) <= ward.Radius) { enclosed.Add(p); }
                }
                // A ward that encloses none of the player's pieces falls through to the
                // connectivity walk.
                if (enclosed.Count > 0)
                {
                    wardBase = true;
                    return enclosed;
                }
            }

            // The seed is the piece nearest the anchor.
            BaseFortPiece seed = null;
            var seedDistance = float.MaxValue;
            foreach (var p in mine)
            {
                var d = Flat(p.X, p.Z, request.AnchorX, request.AnchorZ);
                if (d < seedDistance) { seedDistance = d; seed = p; }
            }
            // With no piece within SeedRadius of the anchor, there is no base.
            if (seed == null || seedDistance > SeedRadius)
            {
                return enclosed;
            }
            var visited = new bool[mine.Count];
            var stack = new Queue<int>();
            var seedIndex = mine.IndexOf(seed);
            // A piece is marked when it is queued, so each is enqueued once. The walk compares
            // every pair, costing O(n²).
            visited[seedIndex] = true;
            stack.Enqueue(seedIndex);
            while (stack.Count > 0)
            {
                var members = mine[stack.Dequeue()];
                enclosed.Add(members);
                for (var j = 0; j < mine.Count; j++)
                {
                    if (visited[j]) { continue; }
                    var o = mine[j];
                    if (Flat(o.X, o.Z, members.X, members.Z) <= LinkMetres
                        && Flat(o.X, o.Z, seed.X, seed.Z) <= MaxBaseRadius)
                    {
                        visited[j] = true;
                        stack.Enqueue(j);
                    }
                }
            }
            return enclosed;
        }

        /// The most common yaw of frames, doors and stations, folded into 0..90 in five-degree
        /// buckets and refined by the average offset within the winning bucket.
        public static float DominantYaw(IEnumerable<BaseFortPiece> pieces)
        {
            var tally = new int[18];
            var trim = new double[18];
            var counted = 0;
            foreach (var p in pieces)
            {
                if (p == null || !Finite(p.Yaw)
                    || (p.Kind != BaseFortKind.Structure && p.Kind != BaseFortKind.Door && p.Kind != BaseFortKind.Station))
                {
                    continue;
                }
                // Folding by 90 degrees treats a rectangle turned 0, 90, 180 or 270 degrees as the
                // same, and the second modulo lifts negatives into 0..90. For example, −30 becomes
                // −30 + 90 = 60.
                var yaw = ((p.Yaw % 90d) + 90d) % 90d;
                // Bucket b covers [5b − 2.5, 5b + 2.5), and the modulo sends 87.5..90 back to
                // bucket 0. For example, 88 gives floor(90.5 / 5) = 18, which becomes bucket 0.
                var bucket = ((int)Math.Floor((yaw + 2.5) / 5d)) % 18;
                var t = yaw - bucket * 5d;
                // The offset is wrapped into ±45 so a yaw near 90 pulls a bucket-0 centre down
                // rather than up. For example, 88 in bucket 0 gives t = 88, wrapped to −2.
                if (t > 45d) { t -= 90d; }
                if (t < -45d) { t += 90d; }
                tally[bucket]++;
                trim[bucket] += t;
                counted++;
            }
            if (counted == 0)
            {
                return 0f;
            }
            var best = 0;
            // The comparison is strict, so a tie in count goes to the lower bucket.
            for (var b = 1; b < 18; b++)
            {
                if (tally[b] > tally[best]) { best = b; }
            }
            // The result is the bucket centre plus the mean offset, folded back into 0..90 and
            // rounded to two decimals. For example, yaws 88, 1 and 2 give offsets −2, 1 and 2, so
            // the result is 0.33; offsets −2 and −2 give 88.
            return (float)Math.Round((((best * 5) + trim[best] / tally[best]) % 90 + 90) % 90, 2);
        }

        // -----------------------------------------------------------------
        // Planning
        // -----------------------------------------------------------------

        public static BaseFortPlan Plan(BaseFortRequest request, IBaseFortTerrain terrain)
        {
            if (request == null || terrain == null || !Finite(request.AnchorX) || !Finite(request.AnchorZ))
            {
                return new BaseFortPlan { Refusal = BaseFortRefusal.InvalidInput, Detail = "anchor" };
            }
            if (request.Style != BaseFortStyle.Auto)
            {
                return PlanStyle(request, terrain, request.Style);
            }
            // Auto: a stone wall where a stonecutter is already in hand and the stone pieces are known to
            // answer — else the stakes a commander can build.
            if (StoneEligible(request))
            {
                var stone = PlanStyle(request, terrain, BaseFortStyle.Stone);
                // Stone is taken only when it plans cleanly and nothing it needs is missing.
                if (stone.Ok && stone.Missing.Count == 0)
                {
                    return stone;
                }
            }
            return PlanStyle(request, terrain, BaseFortStyle.StakeWall);
        }

        /// <summary>A stonecutter in hand, both stone pieces known to answer and the inventory known.</summary>
        public static bool StoneEligible(BaseFortRequest request)
        {
            return request.Stations.Any(s => s != null && s.Prefab == "piece_stonecutter")
                && Known(request, BaseFortCatalog.StoneWall.Prefab)
                && Known(request, BaseFortCatalog.StoneBlock.Prefab)
                && request.Materials != null;
        }

        /// A piece the client answers for. With no list supplied there is nothing to check against.
        static bool Known(BaseFortRequest request, string prefab)
        {
            // A null list counts every prefab as known.
            return request.KnownPieces == null || request.KnownPieces.Contains(prefab);
        }

        /// Plans the closing wall of the player's base in one style, from what that base already is:
        /// the player's ward around the anchor, or the structure joined to the piece nearest it.
        ///
        /// The checks run in order: input, style, stonecutter, known pieces, then the base itself,
        /// its size, and finally the slots, gate and bill.
        public static BaseFortPlan PlanStyle(BaseFortRequest request, IBaseFortTerrain terrain, BaseFortStyle style)
        {
            var plan = new BaseFortPlan { Style = style, Module = ModuleOf(style) };
            if (request == null || terrain == null || !Finite(request.AnchorX) || !Finite(request.AnchorZ))
            {
                plan.Refusal = BaseFortRefusal.InvalidInput;
                plan.Detail = "anchor";
                return plan;
            }
            if (style == BaseFortStyle.Auto)
            {
                plan.Refusal = BaseFortRefusal.InvalidInput;
                plan.Detail = "style";
                return plan;
            }
            if (style == BaseFortStyle.Stone
                && !request.Stations.Any(s => s != null && s.Prefab == "piece_stonecutter"))
            {
                plan.Refusal = BaseFortRefusal.NoStonecutter;
                return plan;
            }
            // Every piece the module can place must be one the client answers for — on the wall AND at
            // the gate.
            foreach (var def in WallModule(style).Concat(GateModule(style)))
            {
                if (!Known(request, def.Def.Prefab))
                {
                    plan.Refusal = BaseFortRefusal.UnknownPiece;
                    plan.Detail = def.Def.Prefab;
                    return plan;
                }
            }

            bool wardBase;
            var members = DetectBase(request, out wardBase);
            plan.WardBase = wardBase;
            if (members.Count == 0)
            {
                plan.Refusal = BaseFortRefusal.NoBase;
                return plan;
            }

            var yaw = DominantYaw(members);
            var module = plan.Module;

            // Grow the footprint round the structure, then take in every door / portal of the player's
            // whose clearance it would breach, and grow again — for at most MaxIncludeRounds rounds.
            float minX = 0f, maxX = 0f, minZ = 0f, maxZ = 0f, cx = 0f, cz = 0f;
            // The loop runs MaxIncludeRounds + 1 times. The last pass only recomputes the
            // rectangle, so pieces added in the final inclusion round still widen it.
            for (var round = 0; round <= MaxIncludeRounds; round++)
            {
                Extents(members, yaw, out minX, out maxX, out minZ, out maxZ);
                var sideX = (minX + maxX) / 2f;
                var sideZ = (minZ + maxZ) / 2f;
                // Extents works in a frame turned about the world origin, so the centre of that
                // box is rotated back about the origin to find the rectangle's world centre. Local
                // coordinates about (cx, cz) then line up with the extents.
                ToWorld(0f, 0f, yaw, sideX, sideZ, out cx, out cz);
                // A half rounded up to half a module makes each side a whole number of modules,
                // and a side is never shorter than MinSide. For example, a stone span of 9.2 m
                // gives a half of 4.6, rounded up to 6, so the side is 12 m with three modules.
                plan.HalfX = RoundUp(Math.Max(MinSide / 2f, (maxX - minX) / 2f), module / 2f);
                plan.HalfZ = RoundUp(Math.Max(MinSide / 2f, (maxZ - minZ) / 2f), module / 2f);
                if (round == MaxIncludeRounds)
                {
                    break;
                }

                var added = false;
                foreach (var p in request.Pieces)
                {
                    if (p == null || !p.Mine || members.Contains(p)) { continue; }
                    if (p.Kind != BaseFortKind.Door && p.Kind != BaseFortKind.Portal) { continue; }
                    if (!Finite(p.X) || !Finite(p.Z)) { continue; }
                    float lx, lz;
                    ToLocal(cx, cz, yaw, p.X, p.Z, out lx, out lz);
                    var clear = ClearanceOf(p.Kind);
                    // A door or portal is pulled in when it stands within its clearance of the
                    // perimeter, inside or out. The 0.01 lets one lying exactly at its clearance
                    // count. The MaxBaseRadius test keeps a distant door from dragging the
                    // rectangle out.
                    if (RingDistance(lx, lz, plan.HalfX, plan.HalfZ) < clear + 0.01f
                        && Flat(p.X, p.Z, cx, cz) <= MaxBaseRadius)
                    {
                        members.Add(p);
                        added = true;
                    }
                }
                if (!added)
                {
                    break;
                }
            }
            plan.CenterX = cx;
            plan.CenterZ = cz;
            plan.YawDegrees = yaw;
            plan.BasePieces = members.Count;
            // This is tested after the inclusion rounds, so a door taken in can push an otherwise
            // fitting base over MaxSide. The detail reads like "80x48".
            if (plan.HalfX * 2f > MaxSide || plan.HalfZ * 2f > MaxSide)
            {
                plan.Refusal = BaseFortRefusal.BaseTooLarge;
                plan.Detail = (plan.HalfX * 2f).ToString("0", CultureInfo.InvariantCulture) + "x"
                    + (plan.HalfZ * 2f).ToString("0", CultureInfo.InvariantCulture);
                return plan;
            }

            BuildSlots(plan, request, terrain);
            ChooseGate(plan, request, terrain, members);
            Settle(plan, request);
            if (request.WantDitch && plan.Ok)
            {
                plan.Ditch = PlanDitch(plan, terrain);
            }
            return plan;
        }

        static float RoundUp(float value, float step)
        {
            // The small epsilon keeps an exact multiple from rising a step through float noise.
            // For example, 4 with a step of 2 gives ceil(1.9999) × 2 = 4.
            return step <= 0f ? value : (float)Math.Ceiling(value / step - 0.0001) * step;
        }

        /// The base's rectangle in its own frame, each piece widened by its own clearance.
        static void Extents(List<BaseFortPiece> members, float yaw, out float minX, out float maxX,
            out float minZ, out float maxZ)
        {
            minX = minZ = float.MaxValue;
            maxX = maxZ = float.MinValue;
            foreach (var m in members)
            {
                float lx, lz;
                ToLocal(0f, 0f, yaw, m.X, m.Z, out lx, out lz);
                var clear = ClearanceOf(m.Kind);
                minX = Math.Min(minX, lx - clear);
                maxX = Math.Max(maxX, lx + clear);
                minZ = Math.Min(minZ, lz - clear);
                maxZ = Math.Max(maxZ, lz + clear);
            }
        }

        /// Distance from a local point to the planned rectangle's PERIMETER, whether the point stands
        /// inside or outside it.
        public static float RingDistance(float lx, float lz, float halfX, float halfZ)
        {
            var ax = Math.Abs(lx);
            var az = Math.Abs(lz);
            // Inside, the distance is to the nearest edge; outside, it is the straight-line
            // distance to the rectangle. For example, with halves 5 and 3, (4, 0) gives 1 and (7,
            // 5) gives √8 ≈ 2.83.
            if (ax <= halfX && az <= halfZ)
            {
                return Math.Min(halfX - ax, halfZ - az);
            }
            var dx = Math.Max(0f, ax - halfX);
            var dz = Math.Max(0f, az - halfZ);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        static void BuildSlots(BaseFortPlan plan, BaseFortRequest request, IBaseFortTerrain terrain)
        {
            var module = plan.Module;
            var halfX = plan.HalfX;
            var halfZ = plan.HalfZ;
            // The half is already a multiple of half a module, so Round only absorbs float noise.
            // For example, a 14 m side with a 2 m module gives 7 slots.
            var alongX = (int)Math.Round(2f * halfX / module);
            var alongZ = (int)Math.Round(2f * halfZ / module);
            // Other players' doors and portals keep their clearance: the wall leaves a gap rather than
            // closing them off. Any fortification already standing may cover a slot.
            var passages = request.Pieces.Where(p => p != null && !p.Mine
                && (p.Kind == BaseFortKind.Door || p.Kind == BaseFortKind.Portal)
                && Finite(p.X) && Finite(p.Z)).ToList();
            var fortified = request.Pieces.Where(p => p != null && (p.Kind == BaseFortKind.Fortification
                || BaseFortCatalog.IsFortification(p.Prefab)) && Finite(p.X) && Finite(p.Z)).ToList();
            var maxRise = MaxRiseOf(plan.Style);

            for (var side = 0; side < 4; side++)
            {
                var alongCount = (side % 2 == 0) ? alongX : alongZ;
                for (var k = 0; k < alongCount; k++)
                {
                    // The span of module k and the footprint point it anchors on, out on the side.
                    var s = -((side % 2 == 0) ? halfX : halfZ) + module * (k + 0.5f);
                    float lx, lz, ux, uz;
                    // The facing array in ChooseGate and the gate offset in PlanDitch both assume
                    // side 0 is local −z, side 1 is +x, side 2 is +z and side 3 is −x. The four
                    // sides walk one continuous ring, which is what BuildOrder relies on.
                    switch ((ArchSide)(byte)side)
                    {
                        case ArchSide.South: lx = s; lz = -halfZ; ux = 1f; uz = 0f; break;
                        case ArchSide.East: lx = halfX; lz = s; ux = 0f; uz = 1f; break;
                        case ArchSide.North: lx = -s; lz = halfZ; ux = -1f; uz = 0f; break;
                        default: lx = -halfX; lz = -s; ux = 0f; uz = -1f; break;
                    }
                    var slot = new BaseFortSlot { Index = plan.Slots.Count, Side = side, LocalX = lx, LocalZ = lz };
                    ToWorld(plan.CenterX, plan.CenterZ, plan.YawDegrees, lx, lz, out slot.X, out slot.Z);
                    plan.Slots.Add(slot);

                    float low = float.MaxValue, high = float.MinValue;
                    var sampled = true;
                    var water = false;
                    var buildable = true;
                    // Three points along the module: its centre and its two ends.
                    for (var j = -1; j <= 1; j++)
                    {
                        float wx, wz;
                        ToWorld(plan.CenterX, plan.CenterZ, plan.YawDegrees,
                            lx + ux * j * module / 2f, lz + uz * j * module / 2f, out wx, out wz);
                        float g;
                        if (!terrain.TryGround(wx, wz, out g) || !Finite(g))
                        {
                            sampled = false;
                            continue;
                        }
                        low = Math.Min(low, g);
                        high = Math.Max(high, g);
                        if (terrain.IsWater(wx, wz)) { water = true; }
                        if (!terrain.CanBuild(wx, wz)) { buildable = false; }
                    }
                    // A slot with any failed sample records zero footing and zero rise, discarding
                    // the samples that did succeed. It ends as a NoGround gap unless it is covered
                    // or unbuildable.
                    slot.Footing = sampled ? low : 0f;
                    slot.Rise = sampled ? high - low : 0f;

                    // Any fortification already standing on the wall's line covers the slot, whoever
                    // built it.
                    var covered = fortified.Any(f => Flat(f.X, f.Z, slot.X, slot.Z) <= CoverMetres);
                    // Coverage is tested before any gap reason, so a covered slot is never counted
                    // as a gap, not even as a Rights gap.
                    if (covered)
                    {
                        slot.Kind = BaseFortSlotKind.Covered;
                        continue;
                    }
                    var gap = BaseFortGap.None;
                    // Only the first matching reason is recorded. Rights comes first because
                    // Settle refuses the whole plan on it.
                    if (!buildable) { gap = BaseFortGap.Rights; }
                    else if (!sampled) { gap = BaseFortGap.NoGround; }
                    else if (water) { gap = BaseFortGap.Water; }
                    else if (slot.Rise > maxRise) { gap = BaseFortGap.Steep; }
                    else if (!StationCovers(request, WallModule(plan.Style), slot.X, slot.Z)) { gap = BaseFortGap.NoStation; }
                    else if (terrain.IsBlocked(slot.X, slot.Z)) { gap = BaseFortGap.Blocked; }
                    else if (passages.Any(d => SegmentDistance(d.X, d.Z, plan, slot, ux, uz) < ClearanceOf(d.Kind)))
                    {
                        gap = BaseFortGap.Passage;
                    }
                    if (gap != BaseFortGap.None)
                    {
                        slot.Kind = BaseFortSlotKind.Gap;
                        slot.Gap = gap;
                    }
                    else
                    {
                        slot.Kind = BaseFortSlotKind.Wall;
                        slot.Pieces.AddRange(WallModule(plan.Style));
                    }
                }
            }
        }

        /// How close a point stands to a slot's module, measured against the module's segment along
        /// the side.
        static float SegmentDistance(float px, float pz, BaseFortPlan plan, BaseFortSlot slot,
            float ax, float az)
        {
            float lx, lz;
            ToLocal(plan.CenterX, plan.CenterZ, plan.YawDegrees, px, pz, out lx, out lz);
            var half = plan.Module / 2f;
            // The point is projected onto the side's direction and clamped to the module's half
            // length, giving the distance to the nearest point of the segment. For example, with a
            // 2 m module, a point 3 m along and 1 m out is √(2² + 1²) ≈ 2.24 m away.
            var t = (lx - slot.LocalX) * ax + (lz - slot.LocalZ) * az;
            t = Math.Max(-half, Math.Min(half, t));
            var nx = slot.LocalX + ax * t;
            var nz = slot.LocalZ + az * t;
            return (float)Math.Sqrt((lx - nx) * (lx - nx) + (lz - nz) * (lz - nz));
        }

        /// Whether every crafting station a module's pieces need stands within its range of the point.
        static bool StationCovers(BaseFortRequest request, List<BaseFortModulePiece> pieces, float x, float z)
        {
            foreach (var need in pieces.Select(p => p.Def.Station).Where(s => s.Length > 0).Distinct())
            {
                var covered = request.Stations.Any(s => s != null && s.Prefab == need
                    && Finite(s.X) && Finite(s.Z) && Flat(s.X, s.Z, x, z) < s.Range);
                if (!covered)
                {
                    return false;
                }
            }
            return true;
        }

        /// Where the gate lies. The commander's word wins; else the base's farthest door, then its
        /// farthest portal, points the way; else the commander's position; else there is no lean.
        public static bool GateTarget(BaseFortRequest request, IList<BaseFortPiece> members,
            float cx, float cz, out float tx, out float tz)
        {
            tx = tz = float.NaN;
            if (Finite(request.GateTowardX) && Finite(request.GateTowardZ))
            {
                tx = request.GateTowardX;
                tz = request.GateTowardZ;
                return true;
            }
            foreach (var kind in new[] { BaseFortKind.Door, BaseFortKind.Portal })
            {
                BaseFortPiece best = null;
                var bestDistance = -1f;
                foreach (var m in members)
                {
                    // The farthest door from the centre is tried before any portal. Only the
                    // player's own pieces among the members are considered.
                    if (m.Kind != kind) { continue; }
                    var d = Flat(m.X, m.Z, cx, cz);
                    if (d > bestDistance) { bestDistance = d; best = m; }
                }
                // A piece standing at the centre gives no direction.
                if (best != null && bestDistance > 0.5f)
                {
                    tx = best.X;
                    tz = best.Z;
                    return true;
                }
            }
            if (Finite(request.CommanderX) && Finite(request.CommanderZ)
                && Flat(request.CommanderX, request.CommanderZ, cx, cz) > 0.5f)
            {
                tx = request.CommanderX;
                tz = request.CommanderZ;
                return true;
            }
            return false;
        }

        /// Picks the side that faces the gate target best, relative to the rectangle's half-extents.
        /// Ties go to the lower side index, so two sides facing the same way never toss a coin.
        static void ChooseGate(BaseFortPlan plan, BaseFortRequest request, IBaseFortTerrain terrain,
            List<BaseFortPiece> members)
        {
            if (plan.Slots.Count == 0)
            {
                return;
            }
            // With no target the gate leans toward local −z.
            var lx = 0f;
            var lz = -1f;
            float tx, tz;
            if (GateTarget(request, members, plan.CenterX, plan.CenterZ, out tx, out tz))
            {
                float gx, gz;
                ToLocal(plan.CenterX, plan.CenterZ, plan.YawDegrees, tx, tz, out gx, out gz);
                lx = gx;
                lz = gz;
            }
            var order = new List<int> { 0, 1, 2, 3 };
            // Each score divides by that side's half-extent, so a target along a corner diagonal
            // scores equally on the two sides that meet there. For example, with halves 10 and 5
            // and a target at (8, −4), south and east both score 0.8, and the tie goes to south.
            var facing = new[] { -lz / plan.HalfZ, lx / plan.HalfX, lz / plan.HalfZ, -lx / plan.HalfX };
            // The sides are sorted by score, highest first, with ties going to the lower index.
            order.Sort((a, b) => facing[b].CompareTo(facing[a]) != 0 ? facing[b].CompareTo(facing[a]) : a.CompareTo(b));

            foreach (var side in order)
            {
                // The side's wall slots that are flat enough for a gate and within its stations' reach.
                // Of the three nearest the target, the flattest takes the gate.
                var reach = plan.Slots
                    .Where(s => s.Side == side && s.Kind == BaseFortSlotKind.Wall && s.Rise <= MaxGateRise
                        && StationCovers(request, GateModule(plan.Style), s.X, s.Z))
                    .ToList();
                if (reach.Count == 0)
                {
                    continue;
                }
                // Distance is measured to the target projected onto the side, clamped to its
                // length, so a target past a corner prefers that corner's slots.
                var near = reach
                    .OrderBy(s => Math.Abs(side % 2 == 0 ? s.LocalX - Clamp(lx, plan.HalfX) : s.LocalZ - Clamp(lz, plan.HalfZ)))
                    .ThenBy(s => s.Index)
                    .Take(3)
                    .ToList();
                var gate = near
                    .OrderBy(s => Math.Round(s.Rise, 2))
                    .ThenBy(s => near.IndexOf(s))
                    .First();
                // Only a Wall slot can become the gate, and its wall pieces are replaced. Under
                // sharp stakes the gate module is empty, so the gate is a bare opening.
                gate.Kind = BaseFortSlotKind.Gate;
                gate.Pieces.Clear();
                gate.Pieces.AddRange(GateModule(plan.Style));
                plan.GateIndex = gate.Index;
                return;
            }
        }

        static float Clamp(float v, float half)
        {
            return Math.Max(-half, Math.Min(half, v));
        }

        static void Settle(BaseFortPlan plan, BaseFortRequest request)
        {
            foreach (var slot in plan.Slots)
            {
                if (slot.Kind != BaseFortSlotKind.Gap) { continue; }
                int n;
                plan.Gaps[slot.Gap] = plan.Gaps.TryGetValue(slot.Gap, out n) ? n + 1 : 1;
            }
            var total = plan.Slots.Count;
            if (plan.Gaps.ContainsKey(BaseFortGap.Rights))
            {
                plan.Refusal = BaseFortRefusal.NoRights;
                plan.Detail = plan.Gaps[BaseFortGap.Rights].ToString(CultureInfo.InvariantCulture);
                return;
            }
            // The refusals run in order: Rights, then at least 70% covered, then more than 34%
            // gaps, then no gate, then no wall, then more than 420 pieces. For example, of 20
            // slots, 14 covered means already walled, and 7 gaps (more than 6.8) means too many
            // gaps.
            if (total > 0 && plan.CoveredSlots >= AlreadyWalledShare * total)
            {
                plan.Refusal = BaseFortRefusal.AlreadyWalled;
                return;
            }
            if (total > 0 && plan.GapSlots > MaxGapShare * total)
            {
                // Too much broken ground or too many passages to make a wall of it.
                plan.Refusal = BaseFortRefusal.TooManyGaps;
                plan.Detail = plan.GapSlots + "/" + total;
                return;
            }
            if (plan.GateIndex < 0)
            {
                plan.Refusal = BaseFortRefusal.NoGate;
                return;
            }
            // A gate taken from the only wall slot leaves WallSlots at zero. Under sharp stakes it
            // then places nothing at all.
            if (plan.WallSlots == 0 && plan.Slots[plan.GateIndex].Pieces.Count == 0)
            {
                plan.Refusal = BaseFortRefusal.NoWallLeft;
                return;
            }
            if (plan.PieceCount > 420)
            {
                plan.Refusal = BaseFortRefusal.BaseTooLarge;
                plan.Detail = plan.PieceCount + " pieces";
                return;
            }

            // The cost is the bill of every wall and gate slot (a gap costs nothing); anything the
            // inventory lacks is recorded as missing.
            foreach (var slot in plan.Slots)
            {
                if (slot.Kind != BaseFortSlotKind.Wall && slot.Kind != BaseFortSlotKind.Gate) { continue; }
                foreach (var m in slot.Pieces)
                {
                    foreach (var cost in m.Def.Costs)
                    {
                        int have;
                        plan.Cost[cost.Item] = plan.Cost.TryGetValue(cost.Item, out have) ? have + cost.Amount : cost.Amount;
                    }
                }
            }
            // With no inventory supplied, nothing is ever recorded as missing. That is why
            // StoneEligible demands Materials.
            if (request.Materials != null)
            {
                foreach (var cost in plan.Cost)
                {
                    int have;
                    var stock = request.Materials.TryGetValue(cost.Key, out have) ? have : 0;
                    if (stock < cost.Value)
                    {
                        // This records the shortfall, not the full need. For example, needing 40
                        // with 25 in stock records 15.
                        plan.Missing[cost.Key] = cost.Value - stock;
                    }
                }
            }
        }

        /// The slots in walk order starting at the committed gate — the order the wall goes up in
        /// whenever the materials cannot buy it all at once, because finishing one wall is better than
        /// not starting two. With no gate it begins at the first slot.
        public static List<BaseFortSlot> BuildOrder(BaseFortPlan plan)
        {
            var ordered = new List<BaseFortSlot>();
            var total = plan.Slots.Count;
            if (total == 0)
            {
                return ordered;
            }
            // Slots are numbered around the ring, so this walks the perimeter from the gate. For
            // example, 12 slots with the gate at 9 give 9, 10, 11, 0 … 8.
            var start = plan.GateIndex >= 0 ? plan.GateIndex : 0;
            for (var k = 0; k < total; k++)
            {
                ordered.Add(plan.Slots[(start + k) % total]);
            }
            return ordered;
        }

        /// The drainage ditch around the planned footprint — DitchOffset outside it, walking its ring
        /// from the (−x, −z) corner, dropping any cell that falls in the gate's causeway or where the
        /// ground is missing, water or unbuildable.
        public static BaseFortDitch PlanDitch(BaseFortPlan plan, IBaseFortTerrain terrain)
        {
            var ditch = new BaseFortDitch();
            var halfX = plan.HalfX + DitchOffset;
            var halfZ = plan.HalfZ + DitchOffset;
            float gx = 0f;
            float gz = 0f;
            var gated = plan.GateIndex >= 0;
            if (gated)
            {
                var gate = plan.Slots[plan.GateIndex];
                // The causeway centre is the gate's slot pushed DitchOffset outward onto the ditch
                // ring.
                gx = gate.LocalX + (gate.Side == 1 ? DitchOffset : gate.Side == 3 ? -DitchOffset : 0f);
                gz = gate.LocalZ + (gate.Side == 2 ? DitchOffset : gate.Side == 0 ? -DitchOffset : 0f);
            }
            // Cells sit every DitchSpacing metres round the widened ring. For example, halves of 7
            // and 5 become 9.5 and 7.5, giving a 68 m ring and 34 cells.
            var perimeter = (int)Math.Floor(4d * (halfX + halfZ) / DitchSpacing);
            for (var k = 0; k < perimeter; k++)
            {
                var d = k * DitchSpacing;
                float lx, lz;
                // The ditch walks the −z edge toward +x, then +x, +z and −x, in the same direction
                // as the slot ring.
                if (d < 2f * halfX)
                {
                    lx = -halfX + d;
                    lz = -halfZ;
                }
                else if (d < 2f * halfX + 2f * halfZ)
                {
                    lx = halfX;
                    lz = -halfZ + (d - 2f * halfX);
                }
                else if (d < 4f * halfX + 2f * halfZ)
                {
                    lx = halfX - (d - 2f * halfX - 2f * halfZ);
                    lz = halfZ;
                }
                else
                {
                    lx = -halfX;
                    lz = halfZ - (d - 4f * halfX - 2f * halfZ);
                }
                if (gated && Flat(lx, lz, gx, gz) < GateCauseway)
                {
                    ditch.Skipped++;
                    continue;
                }
                float wx, wz;
                ToWorld(plan.CenterX, plan.CenterZ, plan.YawDegrees, lx, lz, out wx, out wz);
                float g;
                if (!terrain.TryGround(wx, wz, out g) || terrain.IsWater(wx, wz) || !terrain.CanBuild(wx, wz))
                {
                    ditch.Skipped++;
                    continue;
                }
                ditch.Points.Add(new FarmPoint(wx, g, wz));
            }
            return ditch;
        }

        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        static float Flat(float ax, float az, float bx, float bz)
        {
            var dx = ax - bx;
            var dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
