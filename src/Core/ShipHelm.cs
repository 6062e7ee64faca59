/*
 * Holds ship-steering rules and route planning that use no game types. ShipHelmGate turns
 * settings, permission and runtime support into a verdict, and turns helm and route verdicts into
 * NPC lines through a caller-supplied translator. Its two-argument Evaluate always lands on
 * RuntimeUnsupported once the first two checks pass. ShipHelmPlanner runs an A* search over an
 * IWaterGrid in a square window around the start cell, then thins the cell path into straight legs
 * and fills a HelmRoute. The planner's helpers share static fields that Plan writes at its start,
 * so their results only mean something for the plan in progress.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Rules for a request to take the helm. No game types: unit-tested.
    /// The stock helm accepts only a player, so steering by an NPC is not supported: such a request is declined
    /// with an explanation, and the NPC can still ride as a passenger.</summary>
    public static class ShipHelmGate
    {
        /// <summary>Whether a live steering path exists in this build</summary>
        public const bool RuntimeSteeringSupported = false;

        /// <summary>
        /// Translation keys handed to the translator with each line. PlanText maps several route
        /// verdicts to the same key.
        /// </summary>
        public const string DisabledKey = "ship.helm.disabled";
        public const string NoPermissionKey = "ship.helm.nopermission";
        public const string UnsupportedKey = "ship.helm.unsupported";
        public const string NoRouteKey = "ship.helm.noroute";
        public const string TooComplexKey = "ship.helm.toocomplex";
        public const string UnknownWaterKey = "ship.helm.unknownwater";

        /// <summary>
        /// The checks run in this order, so a disabled setting is reported even when permission is
        /// also missing.
        /// </summary>
        public static ShipHelmVerdict Evaluate(bool configEnabled, bool permissionGranted, bool runtimeSupported)
        {
            if (!configEnabled) return ShipHelmVerdict.Disabled;
            if (!permissionGranted) return ShipHelmVerdict.NoPermission;
            if (!runtimeSupported) return ShipHelmVerdict.RuntimeUnsupported;
            return ShipHelmVerdict.Ready;
        }

        /// <summary>Runtime steering path not available: deliberately NOT ready, even when otherwise allowed</summary>
        public static ShipHelmVerdict Evaluate(bool configEnabled, bool permissionGranted)
        {
            // RuntimeSteeringSupported is the constant false, so, for example, (true, true) yields
            // RuntimeUnsupported and this overload never returns Ready.
            return Evaluate(configEnabled, permissionGranted, RuntimeSteeringSupported);
        }

        /// <summary>NPC text for a helm verdict.
        /// Param <paramref name="translate"/>: (key, ruDefault, enDefault) -> text of the current language.</summary>
        public static string StatusText(ShipHelmVerdict verdict, Func<string, string, string, string> translate)
        {
            // Ready and any other verdict fall to the default and return an empty string without
            // calling translate.
            switch (verdict)
            {
                case ShipHelmVerdict.Disabled:
                    return translate(DisabledKey, "Управление кораблём выключено в настройках: я только пассажир", "Ship steering is switched off in the settings: I am a passenger only");
                case ShipHelmVerdict.NoPermission:
                    return translate(NoPermissionKey, "У меня нет твоего разрешения вести корабль: я только пассажир", "I do not have your permission to steer a ship: I am a passenger only");
                case ShipHelmVerdict.RuntimeUnsupported:
                    return translate(UnsupportedKey, "Вести корабль я не могу: штатный штурвал принимает только игрока, а подменять управление или трогать физику корабля я не стану. Могу плыть пассажиром", "I cannot steer a ship: the stock helm accepts only a player and I will not fake the control or touch the ship's physics. I can ride as a passenger");
                default:
                    return "";
            }
        }

        /// <summary>NPC text for a route verdict; empty when there is nothing to report.</summary>
        public static string PlanText(HelmPlanVerdict verdict, Func<string, string, string, string> translate)
        {
            // Three failure verdicts share the no-route line and two share the too-complex line.
            // Ok, InvalidInput and any other verdict return an empty string without calling
            // translate.
            switch (verdict)
            {
                case HelmPlanVerdict.StartNotWater:
                case HelmPlanVerdict.GoalNotWater:
                case HelmPlanVerdict.NoRoute:
                    return translate(NoRouteKey, "Морской маршрут не найден: по известной воде туда не дойти. Нужен твой корабль и твоя помощь с переправой", "No sea route found: that place cannot be reached over known water. A ship and your help with the crossing are needed");
                case HelmPlanVerdict.BudgetExceeded:
                case HelmPlanVerdict.TooLong:
                    return translate(TooComplexKey, "Морской маршрут слишком длинный или сложный: я его не планирую, веди корабль сам", "The sea route is too long or too complex: I do not plan it, steer the ship yourself");
                case HelmPlanVerdict.UnknownWater:
                    return translate(UnknownWaterKey, "Часть пути по воде мне неизвестна: рисковать кораблём не буду", "Part of the water on the way is unknown to me: I will not risk the ship");
                default:
                    return "";
            }
        }

        /// <summary>Shown lines in both languages, for the guard test: key + ru + en of everything the player can be told.</summary>
        public static IEnumerable<(string, string, string)> Texts()
        {
            // The translator delegate joins key, Russian and English with the control character
            // \x01 into captured, which is then split back into a triple. captured is reused, and
            // each call overwrites it before it is read; the iterator runs lazily as the caller
            // enumerates.
            string captured = "";
            // Only the status verdicts that produce text are listed; for any other verdict
            // translate would not run and captured would keep the previous triple.
            ShipHelmVerdict[] verdicts = {
                ShipHelmVerdict.Disabled,
                ShipHelmVerdict.NoPermission,
                ShipHelmVerdict.RuntimeUnsupported
            };
            for (int i = 0; i < verdicts.Length; i++)
            {
                // The returned text is discarded; only the arguments the delegate received matter.
                StatusText(verdicts[i], delegate(string key, string ru, string en)
                {
                    captured = key + "\x01" + ru + "\x01" + en;
                    return ru;
                });
                string[] parts = captured.Split('\x01');
                yield return (parts[0], parts[1], parts[2]);
            }
            // One verdict per distinct key is enough, since PlanText maps the other route failures
            // to the same keys and lines.
            HelmPlanVerdict[] plans = { HelmPlanVerdict.NoRoute, HelmPlanVerdict.BudgetExceeded, HelmPlanVerdict.UnknownWater };
            for (int i = 0; i < plans.Length; i++)
            {
                PlanText(plans[i], delegate(string key, string ru, string en)
                {
                    captured = key + "\x01" + ru + "\x01" + en;
                    return ru;
                });
                string[] parts = captured.Split('\x01');
                yield return (parts[0], parts[1], parts[2]);
            }
        }
    }

    /// <summary>A planned water path in world space (x, z); waypoints from start to goal inclusive.</summary>
    public sealed class HelmRoute
    {
        /// <summary>Waypoint count in use in X and Z.</summary>
        public int Count;
        /// <summary>Total sailed length in meters</summary>
        public float LengthMeters;
        /// <summary>Cells settled before the search ended, for logs</summary>
        public int Expanded;
        /// <summary>Waypoint X coordinates</summary>
        public float[] X = new float[0];
        /// <summary>Waypoint Z coordinates</summary>
        public float[] Z = new float[0];
    }

    /// <summary>A* in the horizontal plane over water cells. No game types: unit-tested on synthetic charts.</summary>
    public static class ShipHelmPlanner
    {
        /// <summary>Cell edge in meters</summary>
        public const float CellSize = 16f;
        /// <summary>Most cells settled before the search gives up</summary>
        public const int MaxExpansions = 6000;
        /// <summary>Half-width of the searched square around the start: 97x97 cells</summary>
        public const int SearchRadiusCells = 48;
        /// <summary>Longest planned route</summary>
        public const float MaxRouteMeters = 1500f;
        /// <summary>Most waypoints in a route</summary>
        public const int MaxWaypoints = 64;

        /// <summary>
        /// Floors, so negative coordinates map correctly: -1 m falls in cell -1, 15.9 m in cell 0
        /// and 16 m in cell 1.
        /// </summary>
        public static int CellOf(float world) { return (int)Math.Floor(world / CellSize); }

        /// <summary>
        /// Returns the centre of a cell in world units: cell -1 gives -8 and cell 0 gives 8.
        /// </summary>
        public static float CenterOf(int cell) { return (cell + 0.5f) * CellSize; }

        /// <summary>Plans a route from the ship's position to the goal over 8-connected cells. Cells are navigable only
        /// when they are known water with no land, hazard or unknown cell in a one-cell margin around them; the start
        /// and goal cells are exempt from that margin. Diagonal steps may not cut a corner.</summary>
        public static HelmPlanVerdict Plan(IWaterGrid grid, float startX, float startZ,
            float goalX, float goalZ, out HelmRoute route)
        {
            // route is always non-null but holds waypoints only when the verdict is Ok. Expanded
            // is filled once the search has run, whatever the outcome after that.
            route = new HelmRoute();
            if (grid == null || !ShipPassengerRules.Finite(startX) || !ShipPassengerRules.Finite(startZ)
                || !ShipPassengerRules.Finite(goalX) || !ShipPassengerRules.Finite(goalZ))
            {
                return HelmPlanVerdict.InvalidInput;
            }
            // Writes the shared static state that this plan's helpers read; every later step
            // depends on these fields.
            ShipHelmPlanner.grid = grid;
            sx = CellOf(startX);
            sz = CellOf(startZ);
            gx = CellOf(goalX);
            gz = CellOf(goalZ);
            // The goal must lie within 48 cells of the start on both axes, because the search
            // window covers only that square. A goal 49 cells away along x is TooLong at once.
            if (Math.Abs(gx - sx) > SearchRadiusCells || Math.Abs(gz - sz) > SearchRadiusCells)
            {
                return HelmPlanVerdict.TooLong;
            }
            WaterCell startCell = grid.Classify(sx, sz);
            // The start may be Water or Shallow, while the goal must be Water.
            if (startCell != WaterCell.Water && startCell != WaterCell.Shallow)
            {
                return HelmPlanVerdict.StartNotWater;
            }
            if (grid.Classify(gx, gz) != WaterCell.Water)
            {
                return HelmPlanVerdict.GoalNotWater;
            }
            // All per-plan arrays cover the 97 by 97 window and are indexed through Index, which
            // places the start cell at the centre.
            const int side = SearchRadiusCells * 2 + 1;
            width = side;
            int n = side * side;
            float[] gScore = new float[n];
            int[] parent = new int[n];
            byte[] state = new byte[n]; // 0 new, 1 open, 2 closed
            // A fresh cache for each plan keeps judgements about an earlier grid out of this one.
            navigable = new sbyte[n]; // 0 unknown, 1 yes, -1 no: every cell is judged once
            unknownSeen = false;
            heap = new List<(float f, int cell)>(256);

            int startIndex = Index(sx, sz);
            int goalIndex = Index(gx, gz);
            gScore[startIndex] = 0f;
            parent[startIndex] = -1;
            state[startIndex] = 1;
            // The start cell's f is just the heuristic, since its g is 0.
            Push(Heuristic(sx, sz, gx, gz), startIndex);

            int expanded = 0;
            bool found = false;
            while (heap.Count > 0)
            {
                int current = Pop().cell;
                // A cell can sit in the heap several times after its score improved; the stale
                // entries pop later and are skipped here.
                if (state[current] == 2)
                {
                    continue;
                }
                state[current] = 2;
                // The goal test happens when a cell is popped, not when it is pushed, so the goal
                // is taken at its lowest cost. The goal pop itself is not counted as an expansion.
                if (current == goalIndex)
                {
                    found = true;
                    break;
                }
                expanded++;
                // Settling the 6001st cell ends the search with BudgetExceeded.
                if (expanded > MaxExpansions)
                {
                    route.Expanded = expanded;
                    return HelmPlanVerdict.BudgetExceeded;
                }
                // Reverses Index: removing the window offset turns a flat index back into grid
                // coordinates.
                int cx = current % side + sx - SearchRadiusCells;
                int cz = current / side + sz - SearchRadiusCells;
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }
                        int nx = cx + dx;
                        int nz = cz + dz;
                        // Cells outside the window, or cells failing IsNavigable, are never
                        // entered; start and goal are exempt from the margin rule there.
                        if (!NearGrid(nx, nz) || !IsNavigable(nx, nz))
                        {
                            continue;
                        }
                        // No cutting a corner between two cells the bow cannot pass between
                        if (dx != 0 && dz != 0 && (!IsNavigable(cx + dx, cz) || !IsNavigable(cx, cz + dz)))
                        {
                            continue;
                        }
                        int ni = Index(nx, nz);
                        if (state[ni] == 2)
                        {
                            continue;
                        }
                        // A diagonal step costs 16 × 1.4142135 ≈ 22.63 m and a straight step 16 m,
                        // matching the octile heuristic.
                        float step = (dx != 0 && dz != 0 ? 1.4142135f : 1f) * CellSize;
                        float tentative = gScore[current] + step;
                        // Partial paths longer than 1500 m are pruned, so a goal that needs a
                        // longer route ends as NoRoute or UnknownWater rather than TooLong.
                        if (tentative > MaxRouteMeters)
                        {
                            continue;
                        }
                        // Only a strictly shorter path replaces an open cell's score; new cells in
                        // state 0 are always opened.
                        if (state[ni] == 1 && tentative >= gScore[ni])
                        {
                            continue;
                        }
                        gScore[ni] = tentative;
                        parent[ni] = current;
                        state[ni] = 1;
                        Push(tentative + Heuristic(nx, nz, gx, gz), ni);
                    }
                }
            }
            route.Expanded = expanded;
            if (!found)
            {
                // UnknownWater is reported when any cell or margin cell examined during the search
                // was Unknown, even if known land also blocked the way.
                return unknownSeen ? HelmPlanVerdict.UnknownWater : HelmPlanVerdict.NoRoute;
            }

            // Walk the parents back from the goal, then thin the path: from each kept waypoint jump to the farthest
            // later cell whose straight line crosses only navigable cells.
            List<int> planCells = new List<int>(MaxWaypoints);
            // parent[start] is -1, which ends the walk. The list is built goal first and then
            // reversed.
            int trace = goalIndex;
            while (trace >= 0)
            {
                planCells.Add(trace);
                trace = parent[trace];
            }
            planCells.Reverse();
            int[] cx2 = new int[planCells.Count];
            int[] cz2 = new int[planCells.Count];
            for (int i = 0; i < planCells.Count; i++)
            {
                cx2[i] = planCells[i] % side + sx - SearchRadiusCells;
                cz2[i] = planCells[i] / side + sz - SearchRadiusCells;
            }
            List<float> px = new List<float>(16);
            List<float> pz = new List<float>(16);
            px.Add(startX);
            pz.Add(startZ);
            int index = 0;
            // Greedy thinning: the farthest-visible search runs backwards from the end, so the
            // first clear line found is the longest jump. When no line is clear, the next cell is
            // taken.
            while (index < cx2.Length - 1)
            {
                int farthest = index + 1;
                for (int j = cx2.Length - 1; j > index + 1; j--)
                {
                    if (LineClear(cx2[index], cz2[index], cx2[j], cz2[j], IsNavigable))
                    {
                        farthest = j;
                        break;
                    }
                }
                index = farthest;
                // The last waypoint is the goal coordinate itself, not the cell centre it resolved to
                if (index == cx2.Length - 1)
                {
                    px.Add(goalX);
                    pz.Add(goalZ);
                }
                else
                {
                    // Intermediate waypoints are cell centres; for example, cell (2, -1) becomes
                    // (40, -8).
                    px.Add(CenterOf(cx2[index]));
                    pz.Add(CenterOf(cz2[index]));
                }
                // The start counts as a waypoint, so at most 63 legs fit before the route is
                // refused with BudgetExceeded.
                if (px.Count > MaxWaypoints)
                {
                    return HelmPlanVerdict.BudgetExceeded;
                }
            }
            // When start and goal share one cell the loop never runs, so the goal is appended here
            // to give a two-point route.
            if (cx2.Length == 1)
            {
                px.Add(goalX);
                pz.Add(goalZ);
            }
            float length = 0f;
            for (int i = 1; i < px.Count; i++)
            {
                float ax = px[i] - px[i - 1];
                float az = pz[i] - pz[i - 1];
                length += (float)Math.Sqrt(ax * ax + az * az);
            }
            // The length is measured again over the thinned legs, using the exact start and goal
            // coordinates. It can differ from the search cost, so the 1500 m limit is checked once
            // more.
            if (length > MaxRouteMeters)
            {
                return HelmPlanVerdict.TooLong;
            }
            route.Count = px.Count;
            route.X = px.ToArray();
            route.Z = pz.ToArray();
            route.LengthMeters = length;
            return HelmPlanVerdict.Ok;
        }

        /// <summary>Chord test: every cell the line between two cells crosses must pass (no cutting corners)</summary>
        private static bool LineClear(int ax, int az, int bx, int bz, Func<int, int, bool> allowed)
        {
            // Bresenham over grid cells, including the diagonal-corner rule
            int dx = Math.Abs(bx - ax);
            int dz = Math.Abs(bz - az);
            // These sx and sz are local step signs that hide the static window fields inside this
            // method only; the allowed callback still reads the static ones.
            int sx = ax < bx ? 1 : -1;
            int sz = az < bz ? 1 : -1;
            int x = ax;
            int z = az;
            // The number of cells to visit is 1 + dx + dz, the length of a walk that moves one
            // axis at a time. An exact corner step moves both axes and so uses up two of those
            // counts.
            int wholley = 1 + dx + dz;
            // Example from (0, 0) to (2, 1): four cells are checked, (0, 0), (1, 0), (1, 1) and
            // (2, 1), while error reads 1, -1, 3 and 1 as the doubled deltas 4 and 2 are applied.
            int error = dx - dz;
            dx *= 2;
            dz *= 2;
            for (; wholley > 0; wholley--)
            {
                if (!allowed(x, z))
                {
                    return false;
                }
                if (error > 0)
                {
                    x += sx;
                    error -= dz;
                }
                else if (error < 0)
                {
                    z += sz;
                    error += dx;
                }
                else
                {
                    // Exact corner step: the bow crosses the shared corner of two cells, so both orthogonal neighbours must pass
                    if (!allowed(x + sx, z) || !allowed(x, z + sz))
                    {
                        return false;
                    }
                    x += sx;
                    z += sz;
                    error += dx - dz;
                    // This extra decrement accounts for the second axis moved in the same step.
                    wholley--;
                }
            }
            return true;
        }

        // Search window around the start cell: written once per plan
        private static int sx, sz;
        private static int width; // window span in cells (97), set once per plan
        // Shared per plan: every cell is judged once and the result reused by all eight neighbours
        private static sbyte[] navigable;
        /// <summary>
        /// The grid of the plan in progress, read by Navigable for every cell it judges.
        /// </summary>
        private static IWaterGrid grid;
        /// <summary>
        /// Set by Navigable whenever an examined cell or margin cell is Unknown. Plan uses it to
        /// choose between UnknownWater and NoRoute.
        /// </summary>
        private static bool unknownSeen;


        private static bool NearGrid(int cellX, int cellZ)
        {
            // Uses the same square test as the TooLong check in Plan, so every accepted cell maps
            // to a valid array index.
            return Math.Abs(cellX - sx) <= SearchRadiusCells && Math.Abs(cellZ - sz) <= SearchRadiusCells;
        }

        /// <summary>A cell is navigable when it is water and no cell in a one-cell margin around it is land, hazard or
        /// unknown. Judged at most once per cell per plan.</summary>
        private static bool Navigable(int cellX, int cellZ)
        {
            if (!NearGrid(cellX, cellZ))
            {
                return false;
            }
            int idx = Index(cellX, cellZ);
            // A cached answer is returned without consulting the grid again.
            if (navigable[idx] != 0)
            {
                return navigable[idx] > 0;
            }
            bool yes;
            WaterCell cell = grid.Classify(cellX, cellZ);
            if (cell == WaterCell.Unknown)
            {
                unknownSeen = true;
                yes = false;
            }
            else if (cell != WaterCell.Water)
            {
                // Shallow, Land and Hazard cells are not navigable themselves, although Shallow
                // neighbours are allowed in the margin.
                yes = false;
            }
            else
            {
                // Land, hazard or unknown ANYWHERE in the one-cell margin rules the cell out
                yes = true;
                // The loops stop at the first rejecting neighbour, so unknownSeen is set only when
                // an Unknown cell comes before any other disqualifier. Margin cells may lie
                // outside the window, because Classify is called on them directly.
                for (int dx = -1; dx <= 1 && yes; dx++)
                {
                    for (int dz = -1; dz <= 1 && yes; dz++)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }
                        WaterCell neighbour = grid.Classify(cellX + dx, cellZ + dz);
                        if (neighbour == WaterCell.Unknown)
                        {
                            unknownSeen = true;
                            yes = false;
                        }
                        else if (neighbour == WaterCell.Land || neighbour == WaterCell.Hazard)
                        {
                            yes = false;
                        }
                    }
                }
            }
            navigable[idx] = (sbyte)(yes ? 1 : -1);
            return yes;
        }

        /// <summary>Navigability used by the search and the path thinning: start and goal cells always pass,
        /// all others as <see cref="Navigable"/></summary>
        private static bool IsNavigable(int cellX, int cellZ)
        {
            // Start and goal pass with no margin check and no cache lookup, so a Shallow start, or
            // a goal beside land, is still reachable.
            if (cellX == sx && cellZ == sz)
            {
                return true;
            }
            // Start and goal are navigable by contract (the goal is exempt from its own margin)
            if (cellX == gx && cellZ == gz)
            {
                return true;
            }
            return Navigable(cellX, cellZ);
        }

        private static int Index(int cellX, int cellZ)
        {
            // A row-major index with the start cell at (48, 48). A cell +1 in x and +2 in z from
            // the start maps to 49 + 50 × 97 = 4899.
            return cellX - sx + SearchRadiusCells + (cellZ - sz + SearchRadiusCells) * width;
        }

        // Min-heap by estimated f = g + h
        private static int gx, gz;
        /// <summary>
        /// Entries are (f, cell) pairs. The same cell can appear more than once, and stale copies
        /// are discarded when popped.
        /// </summary>
        private static List<(float f, int cell)> heap;

        /// <summary>
        /// Sifts the new entry up while its parent has a larger f; an entry equal to its parent
        /// stays in place.
        /// </summary>
        private static void Push(float f, int i)
        {
            heap.Add((f, i));
            int child = heap.Count - 1;
            while (child > 0)
            {
                int parent = (child - 1) / 2;
                if (heap[parent].f <= heap[child].f)
                {
                    break;
                }
                (float f, int cell) swap = heap[parent];
                heap[parent] = heap[child];
                heap[child] = swap;
                child = parent;
            }
        }

        /// <summary>
        /// The caller must ensure the heap is not empty. The last entry replaces the root and sifts
        /// down toward the smaller child.
        /// </summary>
        private static (float f, int cell) Pop()
        {
            (float f, int cell) top = heap[0];
            (float f, int cell) last = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            if (heap.Count > 0)
            {
                heap[0] = last;
                int parent = 0;
                for (;;)
                {
                    int left = parent * 2 + 1;
                    int right = left + 1;
                    int best = parent;
                    if (left < heap.Count && heap[left].f < heap[best].f)
                    {
                        best = left;
                    }
                    if (right < heap.Count && heap[right].f < heap[best].f)
                    {
                        best = right;
                    }
                    if (best == parent)
                    {
                        break;
                    }
                    (float f, int cell) swap = heap[best];
                    heap[best] = heap[parent];
                    heap[parent] = swap;
                    parent = best;
                }
            }
            return top;
        }

        /// <summary>Octile distance: admissible on an 8-connected grid</summary>
        private static float Heuristic(int ax, int az, int bx, int bz)
        {
            float dx = Math.Abs(ax - bx);
            float dz = Math.Abs(az - bz);
            float straight = Math.Max(dx, dz);
            float diagonal = Math.Min(dx, dz);
            // Example: dx = 3, dz = 1 gives (3 + 0.414) × 16 ≈ 54.6 m, the cost of one diagonal
            // and two straight steps.
            return (straight + 0.41421354f * diagonal) * CellSize;
        }
    }
}
