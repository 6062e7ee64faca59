/*
 * Plans a wooden stair down from a cliff lip and reports either a ready plan or the first reason
 * it cannot be built. WayRequest carries every game fact as plain values and interfaces.
 * ObstacleWayPlanner.Plan checks the request, finds a stair piece, then walks steps outward and
 * downward until one lands on the ground. It then builds the blueprint and site frame, runs the
 * optional structural check, and checks build right, hammer, station and materials in that order.
 * Each failing check returns a WayPlan with its Outcome and Detail at once. WayRules holds the
 * shared limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Всё, что планировщик получает из игры: высоты земли, воду, препятствия и состояние мастерской.
    /// Без игровых типов — поэтому проверяется без Valheim.
    /// </summary>
    public sealed class WayRequest
    {
        /// <summary>Верхняя кромка обрыва, мировые метры.</summary>
        public float LipX;

        public float LipY;
        public float LipZ;

        /// <summary>Направление от кромки наружу в плоскости XZ (нормализуется планировщиком).</summary>
        public float DirX;

        /// <summary>
        /// Plan rejects a direction shorter than 0.5 as "no direction" rather than normalising a
        /// near-zero vector.
        /// </summary>
        public float DirZ;

        /// <summary>
        /// Проверка статики. null — статика не проверяется.
        /// </summary>
        public IStructureValidator Validator;

        /// <summary>Какие изделия строитель знает. null — не проверять.</summary>
        public HashSet<string> KnownPieces;

        /// <summary>Имеет ли игрок право строить на этом участке (ward / own construction).</summary>
        public bool BuildRight;

        /// <summary>Логика объявила участок запретным (ward / no-build / interior).</summary>
        public bool SiteForbidden;

        /// <summary>Откуда брать высоты земли. Обязателен.</summary>
        public IFieldShelterGround Ground = new FieldShelterFlatGround(0f);

        /// <summary>База изделий. Обязательна; по умолчанию штатный каталог.</summary>
        public IArchPieceCatalog Catalog = ArchStockCatalog.Default;

        /// <summary>Материалы строителя: что есть и сколько.</summary>
        public Dictionary<string, int> Materials = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Какие мастерские в радиусе игрока.</summary>
        public HashSet<string> StationsNearby = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Есть ли у строителя молоток, строящий это изделие.</summary>
        public bool HammerReady = true;

        /// <summary>Сколько ступеней максимум.</summary>
        public int MaximumSteps = WayRules.MaximumSteps;

        /// <summary>На сколько метров влево и вправо проверяем бока лестницы.</summary>
        public float LateralMetres = 0.8f;
    }

    /// <summary>
    /// Result of ObstacleWayPlanner.Plan. Blueprint, Frame, Steps and Cost are filled only once the
    /// stair geometry passes the ground, water and obstacle checks. Later failures such as
    /// NeedRight or NeedMaterials still carry the design.
    /// </summary>
    public sealed class WayPlan
    {
        public WayOutcome Outcome;
        public ArchBlueprint Blueprint;
        public ArchSiteFrame Frame;

        /// <summary>0 — плана нет.</summary>
        public int Steps;

        /// <summary>Высота подъёма, метры.</summary>
        public float RiseMetres;

        public float RunMetres;
        public float SlopeDegrees;
        public double MinSupportRatio;

        /// <summary>Расход материала по изделиям.</summary>
        public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(StringComparer.Ordinal);
        public string Detail = "";
        public readonly List<ArchMissing> Missing = new List<ArchMissing>();
        public string MissingStation = "";

        /// <summary>Готов к стройке: план есть и всё нужное на месте.</summary>
        public bool Executable => Outcome == WayOutcome.Ready && Blueprint != null;

        /// <summary>
        /// True also for NeedRight, NeedHammer, NeedStation, NeedMaterials and NoStableDesign
        /// outcomes, because the blueprint is assigned before those checks.
        /// </summary>
        public bool HasDesign => Blueprint != null;

        /// <summary>
        /// Summed from Cost on every read. For example, a cost of {Wood: 12, Nails: 4} gives 16.
        /// </summary>
        public int CostTotal
        {
            get
            {
                int total = 0;
                foreach (KeyValuePair<string, int> item in Cost) total += item.Value;
                return total;
            }
        }
    }

    /// <summary>Числа пути — в ядре, чтобы проверить без игры.</summary>
    public static class WayRules
    {
        /// <summary>
        /// Hard cap on the number of steps: a request asking for more is clamped down to this
        /// value.
        /// </summary>
        public const int MaximumSteps = 6;

        /// <summary>Меньше ступени лестница не строится — это просто ступенька.</summary>
        public const float MinimumRise = 0.35f;

        /// <summary>Идентификатор кампании пути.</summary>
        public const string CampaignId = "obstacleway";

        /// <summary>
        /// False for NaN and both infinities. Plan uses it to reject any lip, direction or lateral
        /// value that is not a real number.
        /// </summary>
        public static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }

    /// <summary>
    /// Лестница с кромки обрыва: деревянные ступени вниз, пока одна не сядет на землю; затем проверки
    /// воды, препятствий, статики, права, молотка, мастерской и материалов.
    /// </summary>
    public static class ObstacleWayPlanner
    {
        public static WayPlan Plan(WayRequest request)
        {
            WayPlan plan = new WayPlan();
            // The null request is tested first, so no field is read from a missing request. Any
            // non-finite coordinate also ends as Unsupported.
            if (request == null || request.Catalog == null || request.Ground == null || !WayRules.Finite(request.LipX)
                || !WayRules.Finite(request.LipY) || !WayRules.Finite(request.LipZ)
                || !WayRules.Finite(request.DirX) || !WayRules.Finite(request.DirZ) || !WayRules.Finite(request.LateralMetres))
            {
                plan.Outcome = WayOutcome.Unsupported;
                plan.Detail = "incomplete request";
                return plan;
            }
            // Computed in double and then used to normalise. For example, (3, 4) has length 5 and
            // becomes (0.6, 0.8).
            double length = Math.Sqrt((double)request.DirX * request.DirX + (double)request.DirZ * request.DirZ);
            if (length < 0.5)
            {
                plan.Outcome = WayOutcome.Unsupported;
                plan.Detail = "no direction";
                return plan;
            }
            float dx = (float)(request.DirX / length);
            float dz = (float)(request.DirZ / length);
            // A stair with zero height or depth would give zero rise or run, so it counts as no
            // usable piece.
            if (!request.Catalog.TryFind(ArchRole.Stair, ArchFamily.Wood, 0, out ArchPieceSpec stair) || stair.SizeY <= 0 || stair.SizeZ <= 0)
            {
                plan.Outcome = WayOutcome.NoPieces;
                plan.Detail = "the piece table has no wooden stair";
                return plan;
            }
            if (request.KnownPieces != null && !request.KnownPieces.Contains(stair.Prefab))
            {
                plan.Outcome = WayOutcome.NoPieces;
                plan.Detail = "the builder does not know " + stair.Prefab;
                return plan;
            }
            if (request.SiteForbidden)
            {
                plan.Outcome = WayOutcome.SiteForbidden;
                plan.Detail = "ward, no-build place or interior";
                return plan;
            }
            // Piece sizes are in quarter metres. A SizeY of 4 gives a 1 m rise per step.
            float rise = stair.SizeY * 0.25f;
            float run = stair.SizeZ * 0.25f;
            // A request of 10 steps becomes 6, and a request of 0 or less becomes 1, so the loop
            // always runs at least once.
            int maximumSteps = Math.Max(1, Math.Min(WayRules.MaximumSteps, request.MaximumSteps));
            int steps = 0;
            bool wet = false;
            bool blocked = false;
            float lowest = request.LipY;
            // The loop stops at the first step whose footprint meets the ground, so steps holds
            // that step's number, or 0 if none landed.
            for (int step = 1; step <= maximumSteps && steps == 0; step++)
            {
                // The bottom of this step, in quarter metres below the lip. With SizeY 4, step 2
                // gives -8.
                float bottomQ = -stair.SizeY * step;
                bool landed = false;
                for (int probe = 0; probe < 3; probe++)
                {
                    // Середина ступени, её дальний край и три четверти.
                    float fraction = probe == 0 ? 0.5f : probe == 1 ? 1f : 0.75f;
                    float offset = (step - 1) * run + run * fraction;
                    float x = request.LipX + dx * offset;
                    float z = request.LipZ + dz * offset;
                    // Any probe without a height aborts the whole plan as Unsupported, even if
                    // earlier steps were fine.
                    if (!request.Ground.TryHeight(x, z, out float groundY))
                    {
                        plan.Outcome = WayOutcome.Unsupported;
                        plan.Detail = "no ground height at step " + step.ToString();
                        return plan;
                    }
                    // The lowest ground seen over all probes. It only feeds the TooTall report.
                    lowest = Math.Min(lowest, groundY);
                    // Ground height relative to the lip, in quarter metres, with halves rounded
                    // away from zero. A ground 0.6 m below the lip gives -2.4, which rounds to -2.
                    int groundQ = (int)Math.Round((double)((groundY - request.LipY) / 0.25f), MidpointRounding.AwayFromZero);
                    // The step lands if the ground lies from one quarter below its bottom to one
                    // quarter above its top. For step 1 with SizeY 4 that is -5 to 1, so -2 lands.
                    if (groundQ >= bottomQ - 1f && groundQ <= bottomQ + stair.SizeY + 1f)
                    {
                        landed = true;
                    }
                }
                float midX = request.LipX + dx * ((step - 1) * run + run * 0.5f);
                float midZ = request.LipZ + dz * ((step - 1) * run + run * 0.5f);
                // Probes the step centre and points LateralMetres to each side along the
                // perpendicular (-dz, dx).
                foreach (float side in new float[] { 0f, -request.LateralMetres, request.LateralMetres })
                {
                    float sideX = midX - dz * side;
                    float sideZ = midZ + dx * side;
                    if (request.Ground.IsWater(sideX, sideZ)) wet = true;
                    if (request.Ground.IsBlocked(sideX, sideZ)) blocked = true;
                }
                // Set after the side probes, so water or obstacles beside the landing step count
                // too.
                if (landed) steps = step;
            }
            float drop = request.LipY - lowest;
            if (steps == 0)
            {
                plan.Outcome = WayOutcome.TooTall;
                // For example, 6 steps with a 1 m rise report "6.0 m", using invariant culture so
                // the decimal mark does not depend on locale.
                plan.Detail = "the ground is still lower than " + maximumSteps.ToString() + " steps ("
                    + (maximumSteps * rise).ToString("0.0", CultureInfo.InvariantCulture) + " m) below the lip";
                // RiseMetres here holds the real drop to the lowest probed ground, not a stair
                // height.
                plan.RiseMetres = drop;
                return plan;
            }
            // When the first step already lands, a drop at mid-step below MinimumRise (0.35 m)
            // means a stair is not needed at all.
            if (steps == 1)
            {
                request.Ground.TryHeight(request.LipX + dx * (run * 0.5f), request.LipZ + dz * (run * 0.5f), out float firstY);
                if (request.LipY - firstY < WayRules.MinimumRise)
                {
                    plan.Outcome = WayOutcome.NotNeeded;
                    plan.Detail = "the drop is lower than a step";
                    return plan;
                }
            }
            // Water outranks obstacles: when both were seen, Wet is reported.
            if (wet)
            {
                plan.Outcome = WayOutcome.Wet;
                plan.Detail = "water under the stairs";
                return plan;
            }
            if (blocked)
            {
                plan.Outcome = WayOutcome.Blocked;
                plan.Detail = "a solid stands on the stairs' footprint";
                return plan;
            }
            ArchBlueprint blueprint = BuildBlueprint(request.Catalog, stair, steps);
            ArchSiteFrame frame = FrameOf(request, dx, dz, steps, run);
            plan.Blueprint = blueprint;
            plan.Frame = frame;
            plan.Steps = steps;
            // The stair's designed size, not the measured drop. For example, 3 steps of 1 m rise
            // and 1 m run give 3 m and 3 m.
            plan.RiseMetres = steps * rise;
            plan.RunMetres = steps * run;
            // The angle of one step. Equal rise and run give 45 degrees.
            plan.SlopeDegrees = (float)(Math.Atan2(rise, run) * 180.0 / Math.PI);
            foreach (KeyValuePair<string, int> item in blueprint.Cost())
            {
                plan.Cost[item.Key] = item.Value;
            }
            // Terrain for the structural check, read in blueprint cells around the blueprint
            // centre.
            WayLocalTerrain terrain = new WayLocalTerrain(frame, blueprint.CenterXQ, blueprint.CenterZQ, request.Ground, frame.OriginY);
            // The structural check is optional. Without a validator, MinSupportRatio stays 0.
            if (request.Validator != null)
            {
                ArchStructuralResult result = ArchStructureBridge.Evaluate(blueprint, request.Catalog, terrain, request.Validator,
                    new StructureOptions { Suggest = false, IncludeRainModel = false, IncludeFunctionalFacts = false }, null);
                if (!result.Stable)
                {
                    plan.Outcome = WayOutcome.NoStableDesign;
                    plan.Detail = "structure " + result.Verdict.ToString() + " " + result.FirstFailingId;
                    return plan;
                }
                plan.MinSupportRatio = result.MinRatio;
            }
            if (!request.BuildRight)
            {
                plan.Outcome = WayOutcome.NeedRight;
                plan.Detail = "no build right";
                return plan;
            }
            if (!request.HammerReady)
            {
                plan.Outcome = WayOutcome.NeedHammer;
                plan.Detail = "no hammer that builds " + stair.Prefab;
                return plan;
            }
            // An empty Station means the stair needs no workstation.
            if (stair.Station.Length > 0 && !request.StationsNearby.Contains(stair.Station))
            {
                plan.MissingStation = stair.Station;
                plan.Outcome = WayOutcome.NeedStation;
                plan.Detail = "no " + stair.Station + " in range";
                return plan;
            }
            // Every short item is collected with its need and stock, an absent item counting as 0.
            // Detail names only the first.
            foreach (KeyValuePair<string, int> item in plan.Cost)
            {
                request.Materials.TryGetValue(item.Key, out int have);
                if (have < item.Value)
                {
                    plan.Missing.Add(new ArchMissing { Item = item.Key, Need = item.Value, Have = have });
                }
            }
            if (plan.Missing.Count > 0)
            {
                plan.Outcome = WayOutcome.NeedMaterials;
                plan.Detail = "not enough " + plan.Missing[0].Item + " (" + plan.Missing[0].Have.ToString() + "/" + plan.Missing[0].Need.ToString() + ")";
                return plan;
            }
            plan.Outcome = WayOutcome.Ready;
            plan.Detail = steps.ToString() + " steps";
            return plan;
        }

        /// <summary>
        /// Lays out one stair piece per step in a single column, each step 8 quarters further along
        /// Z. Every piece faces the low side to the north.
        /// </summary>
        private static ArchBlueprint BuildBlueprint(IArchPieceCatalog catalog, ArchPieceSpec stair, int steps)
        {
            List<ArchPiece> pieces = new List<ArchPiece>();
            int turns = ArchGrid.LowSideTurns(ArchSide.North);
            int centreX = stair.SizeX / 2 - stair.PivotX;
            int centreZ = stair.SizeZ / 2 - stair.PivotZ;
            // The piece's centre-to-pivot offset is rotated with the piece, so the placed box is
            // centred in its cell.
            ArchGrid.Rotate(centreX, centreZ, turns, out int offsetX, out int offsetZ);
            // Built from the bottom step upward. The re-indexing below then gives index 0 to the
            // lowest step.
            for (int step = steps; step >= 1; step--)
            {
                int cellX = 4;
                int cellZ = (step - 1) * 8 + 4;
                int bottomQ = -stair.SizeY * step;
                int x = cellX - offsetX;
                // Adding PivotY places the piece's bottom at bottomQ, matching the landing test in
                // Plan.
                int y = bottomQ + stair.PivotY;
                int z = cellZ - offsetZ;
                ArchPiece piece = new ArchPiece();
                piece.Prefab = stair.Prefab;
                piece.Role = ArchRole.Stair;
                piece.Family = stair.Family;
                piece.Stage = ArchStage.Exterior;
                piece.Level = 0;
                piece.X = x;
                piece.Y = y;
                piece.Z = z;
                piece.Yaw = turns & 3;
                piece.Spec = stair;
                piece.Box = ArchGrid.BoxOf(stair, x, y, z, turns);
                piece.Slots = new ArchSlot[] { new ArchSlot(ArchSlotKind.Path, 0, step - 1, 0, 7) };
                piece.Group = "way";
                pieces.Add(piece);
            }
            for (int k = 0; k < pieces.Count; k++)
            {
                pieces[k].Index = k;
            }
            // One cell wide and steps long, every cell occupied.
            bool[,] footprint = new bool[1, steps];
            for (int n = 0; n < steps; n++)
            {
                footprint[0, n] = true;
            }
            ArchBlueprint blueprint = new ArchBlueprint
            {
                Spec = new ArchSpec
                {
                    Kind = ArchKind.Path,
                    Axis = 1,
                    Cross = steps,
                    Levels = 1,
                    Roof = ArchRoofMode.None,
                    Entrance = ArchSide.South,
                    WithInterior = false,
                    WithExterior = false
                },
                Pieces = pieces,
                Footprint = footprint,
                CellsX = 1,
                CellsZ = steps,
                FloorTopQ = 0,
                WallTopQ = 0,
                ApexQ = 0,
                CatalogFingerprint = catalog.Fingerprint
            };
            // Assigned last, once all pieces and fields are set.
            blueprint.Id = ArchIdentity.Of(blueprint);
            return blueprint;
        }

        /// <summary>
        /// Centres the site frame halfway along the stair's run at lip height, with its yaw facing
        /// outward.
        /// </summary>
        internal static ArchSiteFrame FrameOf(WayRequest request, float dx, float dz, int steps, float run)
        {
            // Heading measured from +Z toward +X. Direction (1, 0) gives 90 and (-1, 0) gives -90.
            double yaw = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            // Wraps into 0 to 360, so -90 becomes 270.
            yaw = (yaw % 360.0 + 360.0) % 360.0;
            // For example, 3 steps with a 1 m run put the frame centre 1.5 m out from the lip.
            float half = steps * run * 0.5f;
            return new ArchSiteFrame(request.LipX + dx * half, request.LipY, request.LipZ + dz * half, (float)yaw);
        }

        /// <summary>Земля вокруг лестницы в клетках её чертежа.</summary>
        private sealed class WayLocalTerrain : IArchTerrain
        {
            private readonly ArchSiteFrame frame;
            private readonly int centerXQ;
            private readonly int centerZQ;
            private readonly IFieldShelterGround ground;
            private readonly float originY;

            public WayLocalTerrain(ArchSiteFrame frame, int centerXQ, int centerZQ, IFieldShelterGround ground, float originY)
            {
                this.frame = frame;
                this.centerXQ = centerXQ;
                this.centerZQ = centerZQ;
                this.ground = ground;
                this.originY = originY;
            }

            /// <summary>
            /// Maps a blueprint cell to world X and Z through the frame, relative to the blueprint
            /// centre, at height 0.
            /// </summary>
            private void World(int xq, int zq, out float wx, out float wz)
            {
                frame.ToWorld(centerXQ, centerZQ, xq, 0, zq, out wx, out float _, out wz);
            }

            /// <summary>
            /// Reports ground height as whole quarter metres above the origin height, using the
            /// same rounding as Plan.
            /// </summary>
            public bool TryGroundQ(int xq, int zq, out int groundQ)
            {
                World(xq, zq, out float wx, out float wz);
                if (!ground.TryHeight(wx, wz, out float height))
                {
                    // int.MinValue marks the height as unknown when the ground has no value.
                    groundQ = int.MinValue;
                    return false;
                }
                groundQ = (int)Math.Round((double)((height - originY) / 0.25f), MidpointRounding.AwayFromZero);
                return true;
            }

            public bool IsWater(int xq, int zq)
            {
                World(xq, zq, out float wx, out float wz);
                return ground.IsWater(wx, wz);
            }

            public bool IsBlocked(int xq, int zq)
            {
                World(xq, zq, out float wx, out float wz);
                return ground.IsBlocked(wx, wz);
            }
        }
    }
}
