namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    // The architect's planner, shared by Build requests and the Projects chapter.
    //
    // Three decisions, in one place so they can never drift apart:
    //
    //   1. Which designs to consider for a brief: sizes per kind, palettes, windows
    //      and, for Nordic houses and halls, roof pitches.
    //   2. How to rank: affordability from the pack first, then the weighted total of
    //      score, stability margin and beauty.
    //   3. How to stage: when nothing is affordable, candidates are tried in rank
    //      order until one can be brought in trips.
    public static class ArchPlanner
    {
        // Iron in the pack that counts as access to stone walls when no
        // stonecutter is nearby.
        public const int StonecutterIron = 2;

        // Stability and floor job dominate beauty, but a tie between two stable
        // layouts should notice that one is handsome.
        public const double BeautyWeight = 30;

        /// <summary>
        /// One footprint in cells. Wing is set only for the L and T shapes.
        /// </summary>
        struct Size
        {
            public int Axis;
            public int Cross;
            public int Wing;
            public int Levels;
            public ArchShape Shape;
        }

        public static List<ArchSpec> Enumerate(ArchRequest request)
        {
            var list = new List<ArchSpec>();
            var seen = new HashSet<string>();

            void Add(ArchSpec s)
            {
                // These are set before normalizing, so every spec, Nordic or plain, carries the
                // brief's entrance, extras and seed.
                s.Entrance = request.Entrance;
                s.Extras = request.Extras;
                s.Seed = request.Seed;
                var n = ArchGenerator.Normalize(s);
                // The entrance is worked out from the normalized spec before the key is built, so
                // it is part of what tells two specs apart.
                if(request.Entrance == ArchSide.Auto) n.Entrance = PreferredEntrance(n);
                var key = n.Describe();
                // Describe() is the identity. A repeat is dropped, and the first spec enumerated
                // wins.
                if(seen.Add(key)) list.Add(n);
            }

            var palettes = Palettes(request);

            // Nordic comes as wood, core frame or stone; the stone packages only
            // join when a known stonecutter or enough iron can deliver stone walls.
            var nordic = NordicPalettes(request);
            var furnish = FurnishFor(request);
            // Zero or negative metres means unspecified. Cells rounds up with a minimum of one: 7
            // m gives 4 and 1 m gives 1. With only one dimension given, Sizes falls back to the
            // kind's menu.
            int wc = request.WidthMetres > 0 ? Cells(request.WidthMetres) : 0;
            int dc = request.DepthMetres > 0 ? Cells(request.DepthMetres) : 0;

            foreach(Size sz in Sizes(request, wc, dc))
            {
                // Nordic: rectangular single-level houses and halls, at each
                // pitch the brief and catalog allow.
                if((request.Kind == ArchKind.SmallHouse || request.Kind == ArchKind.Hall)
                    && sz.Shape == ArchShape.Rect && sz.Levels == 1)
                {
                    // Nordic variants take only the first window choice, which is Normal whenever
                    // window pieces can be brought.
                    foreach(string p in nordic)
                        foreach(int pitch in NordicPitches(request))
                            Add(new ArchSpec {
                                Kind = request.Kind,
                                Axis = sz.Axis,
                                Cross = sz.Cross,
                                Shape = sz.Shape,
                                Levels = 1,
                                Palette = p,
                                Windows = WindowChoices(request).First(),
                                Roof = ArchRoofMode.Gable,
                                Pitch = pitch,
                                Style = ArchStyle.Nordic,
                                Furnish = furnish
                            });
                }

                foreach(string palette in palettes)
                    foreach(ArchWindows windows in WindowChoices(request))
                        Add(new ArchSpec {
                            Kind = request.Kind,
                            Axis = sz.Axis,
                            Cross = sz.Cross,
                            Shape = sz.Shape,
                            Wing = sz.Wing,
                            Levels = sz.Levels,
                            Palette = palette,
                            Windows = windows,
                            Roof = request.Kind == ArchKind.Tower ? ArchRoofMode.Hip : ArchRoofMode.Gable
                        });
            }
            return list;
        }

        // Stone walls are within reach when asked for, when a stonecutter is
        // nearby, or when the pack holds enough iron.
        public static bool StoneTier(ArchRequest request)
        {
            // Any one condition is enough. Two or more iron counts even without a stonecutter
            // nearby.
            return request.StylePreference == "stone"
                || request.Budget.StationsNearby.Contains("piece_stonecutter")
                || request.Budget.Available("Iron") >= StonecutterIron;
        }

        static List<string> NordicPalettes(ArchRequest request)
        {
            var catalog = request.Catalog;
            string pref = request.StylePreference;
            // A "stone" preference alone satisfies StoneTier, but the catalog must still hold a
            // stone base wall.
            bool stone = catalog.TryFind(ArchRole.BaseWall, ArchFamily.Stone, 0, out _) && StoneTier(request);
            ArchPieceSpec pole = null;
            ArchPieceSpec beam = null;
            // The beam is looked up only when the pole is found, and core needs both. Pole and
            // beam are read only when core is true.
            bool core = catalog.TryFind(ArchRole.Pole, ArchFamily.CoreWood, 0, out pole)
                && catalog.TryFind(ArchRole.Beam, ArchFamily.CoreWood, 0, out beam);
            // Unless the core frame is asked for, it only counts when the pack can supply it.
            if(core && pref != "core" && (!Supplies(request, pole) || !Supplies(request, beam)))
                core = false;

            // Unlike Palettes, this list can be empty, for example with a "stone" preference and
            // no stone base wall in the catalog. That size then gets no Nordic variant.
            var list = new List<string>();
            if(pref != "stone" && pref != "core") list.Add("wood");
            if(core && pref != "stone" && pref != "wood") list.Add("coreframe");
            if(stone && pref != "wood" && pref != "core")
            {
                list.Add("stonebase");
                if(core) list.Add("stonecore");
            }
            return list;
        }

        static bool Supplies(ArchRequest request, ArchPieceSpec spec)
        {
            // Zero-amount costs are ignored. The check asks only whether each item can be
            // supplied, not in what quantity.
            foreach(ArchCost c in spec.Costs)
                if(c.Amount > 0 && !request.Budget.Supplies(c.Item)) return false;
            return true;
        }

        // Which pieces a reinforcement may add: ones the pack can supply, made
        // without a station, at a workbench, or at a station nearby.
        static Func<string, bool> AllowNew(ArchRequest request)
        {
            ArchBudget budget = request.Budget;
            var catalog = request.Catalog;
            // Without CanObtain no predicate is built, and null is passed on.
            if(budget.CanObtain == null) return null;
            // A prefab missing from the catalog is never allowed. A workbench piece passes even
            // with no workbench nearby.
            return prefab => catalog.TryGet(prefab, out ArchPieceSpec piece)
                && Supplies(request, piece)
                && (piece.Station.Length == 0 || piece.Station == "piece_workbench"
                    || budget.StationsNearby.Contains(piece.Station));
        }

        // The steep pitch only when the brief's height and the catalog allow it;
        // the shallow one always.
        static IEnumerable<int> NordicPitches(ArchRequest request)
        {
            // The steep pitch needs a height allowance of at least 28 q and a wood roof piece at
            // pitch 45. It is yielded first, so steep variants precede shallow ones.
            if(request.MaxHeightQ >= 28 && request.Catalog.TryFind(ArchRole.Roof, ArchFamily.Wood, 45, out _))
                yield return 45;
            yield return 26;
        }

        // One furniture piece per role, known and payable from the pack, in
        // prefab order.
        public static string[] FurnishFor(ArchRequest request)
        {
            var prefabs = new List<string>();
            var roles = new HashSet<ArchRole>();
            // Ordinal prefab order makes the pick deterministic: for each role, the first prefab
            // in that order that passes every check wins.
            foreach(ArchPieceSpec piece in request.Catalog.All.OrderBy(s => s.Prefab, StringComparer.Ordinal))
            {
                int count;
                // Pieces of other roles are skipped. count is how many of the piece the cost check
                // assumes: one table, workbench or rug; two chairs, benches or banners.
                switch(piece.Role)
                {
                    case ArchRole.Table: case ArchRole.Workbench: case ArchRole.Rug:
                        count = 1; break;
                    case ArchRole.Chair: case ArchRole.Bench: case ArchRole.Banner:
                        count = 2; break;
                    default:
                        continue;
                }
                // A role is claimed only by a piece that passes every check, so a failing prefab
                // leaves the role open for a later one.
                if(piece.Family != ArchFamily.Furniture || roles.Contains(piece.Role)) continue;
                // A null KnownPieces filters nothing by knowledge.
                if(request.Budget.KnownPieces != null && !request.Budget.KnownPieces.Contains(piece.Prefab)) continue;
                // The cost must be covered count times over, so a chair costing 3 of an item needs
                // 6 available.
                if(piece.Costs.Any(c => request.Budget.Available(c.Item) < c.Amount * count)) continue;
                if(piece.Station.Length > 0 && piece.Station != "piece_workbench"
                    && !request.Budget.StationsNearby.Contains(piece.Station)) continue;
                roles.Add(piece.Role);
                prefabs.Add(piece.Prefab);
            }
            return prefabs.ToArray();
        }

        /// <summary>
        /// The margin counts only for a stable structure, and is doubled. For example, total 100,
        /// stable margin 0.5 and beauty 0.2 give 100 + 1 + 6 = 107.
        /// </summary>
        public static double Rank(ArchCandidate c)
        {
            return c.Score.Total
                + (c.Structure != null && c.Structure.Stable ? c.Structure.Margin01 * 2 : 0)
                + BeautyWeight * c.Beauty;
        }

        /// <summary>
        /// Only rectangular houses, halls and workshops ever face west. A hall faces west when
        /// Cross is odd; a house or workshop also needs an even Axis. So a 4×3 house faces west, a
        /// 5×3 one south, and an 8×4 hall south.
        /// </summary>
        static ArchSide PreferredEntrance(ArchSpec spec)
        {
            if(!(spec.Kind == ArchKind.SmallHouse || spec.Kind == ArchKind.Hall || spec.Kind == ArchKind.Workshop)
                || spec.Shape != ArchShape.Rect)
                return ArchSide.South;
            bool evenAxis = spec.Axis % 2 == 0;
            bool oddCross = spec.Cross % 2 == 1;
            if(spec.Kind == ArchKind.Hall)
                return oddCross ? ArchSide.West : ArchSide.South;
            return evenAxis && oddCross ? ArchSide.West : ArchSide.South;
        }

        static IEnumerable<string> Palettes(ArchRequest request)
        {
            var catalog = request.Catalog;
            string pref = request.StylePreference;
            // The stone palette needs both a stone base wall and a wood floor in the catalog.
            bool stonePieces = catalog.TryFind(ArchRole.BaseWall, ArchFamily.Stone, 0, out _)
                && catalog.TryFind(ArchRole.Floor, ArchFamily.Wood, 0, out _);
            bool corePieces = catalog.TryFind(ArchRole.Pole, ArchFamily.CoreWood, 0, out _);

            var suggested = new List<string>();
            // Shelters, fences, paths and docks never get stone or core.
            bool wanted = request.Kind == ArchKind.SmallHouse || request.Kind == ArchKind.Hall
                || request.Kind == ArchKind.Workshop || request.Kind == ArchKind.Storehouse
                || request.Kind == ArchKind.Tower;
            if(pref != "stone") suggested.Add("wood");
            if(stonePieces && wanted && pref != "wood" && StoneTier(request)) suggested.Add("stonebase");
            // Here the core frame appears only when asked for, while the Nordic list offers it
            // whenever the pack can supply it.
            if(corePieces && wanted && pref == "core") suggested.Add("coreframe");
            // Plain palette always offered: never show a stone option the body
            // cannot build, and never show zero options for a menu choice.
            if(suggested.Count == 0) suggested.Add("wood");
            return suggested;
        }

        static IEnumerable<ArchWindows> WindowChoices(ArchRequest request)
        {
            switch(request.Kind)
            {
                case ArchKind.Storehouse: yield return ArchWindows.None; yield break;
                case ArchKind.Tower:
                    yield return WindowsPossible(request) ? ArchWindows.Sparse : ArchWindows.None; yield break;
                case ArchKind.Shelter: case ArchKind.Fence: case ArchKind.Path: case ArchKind.Dock:
                    yield return ArchWindows.None; yield break;
                default:
                    // When the window pieces cannot be brought, offer the plain option.
                    if(!WindowsPossible(request)) { yield return ArchWindows.None; yield break; }
                    yield return ArchWindows.Normal;
                    yield return ArchWindows.Sparse;
                    yield break;
            }
        }

        public static bool WindowsPossible(ArchRequest request)
        {
            // Without a wood window piece in the catalog nothing rules windows out here. Only a
            // known window piece that is unknown to the player or unpayable does.
            if(!request.Catalog.TryFind(ArchRole.Window, ArchFamily.Wood, 0, out ArchPieceSpec window))
                return true;
            if(request.Budget.KnownPieces != null && !request.Budget.KnownPieces.Contains(window.Prefab))
                return false;
            // The check covers the cost of one window.
            foreach(ArchCost c in window.Costs)
                if(request.Budget.Available(c.Item) < c.Amount) return false;
            return true;
        }

        static IEnumerable<Size> Sizes(ArchRequest request, int wc, int dc)
        {
            // An exact brief is one footprint, never a menu of alternatives.
            if(wc > 0 && dc > 0)
            {
                yield return RectSize(wc, dc);
                // The exact brief comes first, then one cell shorter on either
                // side. Axis always carries the longer run. Fences, paths and
                // docks never get truncations.
                if(request.Kind != ArchKind.Fence && request.Kind != ArchKind.Path
                    && request.Kind != ArchKind.Dock)
                {
                    // RectSize keeps Axis as the longer run, so 4×3 cells gives 4×3, 3×3 and 4×2.
                    // A square brief yields one truncation twice: 3×3 gives 3×2 twice, and
                    // Enumerate's seen set drops the repeat.
                    if(wc > 1) yield return RectSize(wc - 1, dc);
                    if(dc > 1) yield return RectSize(wc, dc - 1);
                }
                yield break;
            }
            // Menu order matters because Plan keeps only the first Candidates specs. A kind with
            // no case here yields no footprint, and Plan then reports NothingToBuild.
            switch(request.Kind)
            {
                case ArchKind.SmallHouse:
                    foreach(var s in new[] { (3, 4), (3, 5), (4, 6), (3, 6), (4, 5), (2, 3), (5, 6) })
                        yield return RectSize(s.Item1, s.Item2);
                    // L and T shapes exist only for small houses. Being non-rectangular, they
                    // never get Nordic variants.
                    yield return new Size { Axis = 4, Cross = 3, Wing = 2, Shape = ArchShape.L, Levels = 1 };
                    yield return new Size { Axis = 5, Cross = 3, Wing = 2, Shape = ArchShape.T, Levels = 1 };
                    break;
                case ArchKind.Hall:
                    foreach(var s in new[] { (7, 3), (8, 4), (6, 3), (9, 4), (7, 4) })
                        yield return RectSize(s.Item1, s.Item2);
                    break;
                case ArchKind.Workshop:
                    foreach(var s in new[] { (3, 2), (4, 3), (5, 3), (4, 2), (5, 4) })
                        yield return RectSize(s.Item1, s.Item2);
                    break;
                case ArchKind.Storehouse:
                    foreach(var s in new[] { (3, 2), (4, 3), (5, 3), (6, 3), (4, 2) })
                        yield return RectSize(s.Item1, s.Item2);
                    break;
                case ArchKind.Shelter:
                    foreach(var s in new[] { (3, 2), (4, 3), (3, 3), (5, 3) })
                        yield return RectSize(s.Item1, s.Item2);
                    break;
                case ArchKind.Tower:
                    yield return new Size { Axis = 2, Cross = 2, Shape = ArchShape.Rect, Levels = 2 };
                    yield return new Size { Axis = 3, Cross = 3, Shape = ArchShape.Rect, Levels = 2 };
                    yield return new Size { Axis = 3, Cross = 3, Shape = ArchShape.Rect, Levels = 3 };
                    break;
                case ArchKind.Fence:
                    foreach(var s in new[] { (5, 5), (6, 4), (4, 4), (7, 5) })
                        yield return RectSize(s.Item1, s.Item2);
                    break;
                case ArchKind.Path:
                    // Axis is already the longer run here, so RectSize is not needed.
                    foreach(var s in new[] { (3, 1), (4, 1), (5, 1), (6, 1) })
                        yield return new Size { Axis = s.Item1, Cross = s.Item2, Shape = ArchShape.Rect, Levels = 1 };
                    break;
                case ArchKind.Dock:
                    // A pier is a strip pressed out over water, judged like a path.
                    foreach(var s in new[] { (4, 1), (5, 1), (6, 1), (3, 1) })
                        yield return new Size { Axis = s.Item1, Cross = s.Item2, Shape = ArchShape.Rect, Levels = 1 };
                    break;
            }
        }

        static Size RectSize(int a, int c) => new Size
        {
            Axis = Math.Max(a, c), Cross = Math.Min(a, c), Shape = ArchShape.Rect, Levels = 1
        };

        // The cells a floor plan is made of, in the units build planning uses.
        public static int Cells(int metres) => Math.Max(1, (metres + 1) / 2);

        // ---------------------------------------------------------------------
        // Selection
        // ---------------------------------------------------------------------

        public static ArchPlan Plan(ArchRequest request)
        {
            if(request == null) throw new ArgumentNullException(nameof(request));
            var plan = new ArchPlan
            {
                RequestedWidthMetres = request.WidthMetres,
                RequestedDepthMetres = request.DepthMetres
            };

            // Enumeration order decides which specs survive the cut: earlier sizes first, and
            // Nordic variants before plain ones within a size. A Candidates of zero or less still
            // evaluates one spec.
            var specs = Enumerate(request).Take(Math.Max(1, request.Candidates)).ToList();
            // Cells are two metres, so an odd request is rounded up. For example, 7 m becomes 4
            // cells, built as 8 m, and SizeAdjusted is set.
            if(request.WidthMetres > 0 && request.DepthMetres > 0)
                plan.SizeAdjusted = request.WidthMetres != Cells(request.WidthMetres) * 2
                    || request.DepthMetres != Cells(request.DepthMetres) * 2;

            // Order keeps the enumeration position as the last tie-breaker in Choose.
            int order = 0;
            foreach(ArchSpec s in specs)
            {
                ArchCandidate c = Evaluate(request, s);
                c.Order = order++;
                plan.Candidates.Add(c);
            }

            Choose(plan, request);

            // The trace explains the outcome in terms of the layouts themselves
            // rather than only the single chosen candidate.
            if(plan.Trace.Length == 0)
                plan.Trace = plan.Outcome + ": " + plan.Candidates.Count + " designs, "
                    + plan.Candidates.Count(c => c.Usable) + " usable";
            plan.Trace += UnusableNote(plan);
            return plan;
        }

        // Why the unusable candidates were thrown away.
        static string UnusableNote(ArchPlan plan)
        {
            var dropped = plan.Candidates.Where(c => !c.Usable).ToList();
            if(dropped.Count == 0) return "";
            // The count covers every unusable candidate, but only the first six are described.
            var sb = new StringBuilder("; unusable " + dropped.Count.ToString(CultureInfo.InvariantCulture) + ":");
            foreach(ArchCandidate c in dropped.Take(6))
            {
                // A recorded failure wins. Without one, a stable candidate reads as not valid, and
                // an unstable one shows its weakest ratio, or "?" with no structure.
                string why = c.Failure != ArchFailure.None
                    ? c.Failure + (c.FailureDetail.Length > 0 ? " " + c.FailureDetail : "")
                    : c.Stable ? "not valid" : "unstable, weakest piece "
                        + (c.Structure?.MinRatio.ToString("0.00", CultureInfo.InvariantCulture) ?? "?");
                sb.Append(' ').Append(c.Spec.Describe()).Append(" (").Append(why).Append(')');
            }
            return sb.ToString();
        }

        // Generation, validation, scoring and budgeting for one spec. Materials decide
        // whether a candidate is a deliverable or something to work towards.
        //
        // A design whose station is neither nearby nor in the layout is generated
        // once more with the station prelude.
        public static ArchCandidate Evaluate(ArchRequest request, ArchSpec spec)
        {
            var result = new ArchCandidate { Spec = spec };
            // Working on a clone keeps rotations and the prelude flag off the caller's spec.
            ArchSpec useSpec = spec.Clone();
            // A per-spec terrain supplier overrides the shared terrain.
            IArchTerrain terrain = request.TerrainFor != null ? request.TerrainFor(spec) : request.Terrain;
            bool stepEntrance = false;
            ArchBlueprint bp;
            for(int preludeAttempt = 0; preludeAttempt < 2; preludeAttempt++)
            {
                useSpec.StationPrelude = stepEntrance;
                ArchGenResult gen = ArchGenerator.Generate(useSpec, request.Catalog, terrain);
                // An entrance defect is positional, not fatal: every other side is
                // tried at the same footprint before the spec is dismissed.
                for(int rot = 1; rot < 4 && !gen.Ok && gen.Failure == ArchFailure.Entrance; rot++)
                {
                    // Each rotation is taken from the spec's own entrance, not from the last side
                    // tried. A side that succeeds stays in useSpec, so the prelude attempt starts
                    // from that side.
                    useSpec.Entrance = ArchGrid.Rotate(spec.Entrance, rot);
                    gen = ArchGenerator.Generate(useSpec, request.Catalog, terrain);
                }
                if(!gen.Ok)
                {
                    result.Failure = gen.Failure;
                    result.FailureDetail = gen.Detail;
                    return result;
                }
                result.Blueprint = gen.Blueprint;

                // A second generation happens only once. It needs the station prelude to be
                // allowed and a first blueprint with a station that is neither nearby nor placed
                // in the layout.
                if(preludeAttempt != 0 || !request.AllowStationPrelude || HasStation(gen.Blueprint, request.Budget))
                    break;
                stepEntrance = true;
            }

            bp = result.Blueprint;
            // Traces then show the generated spec, including any rotated entrance.
            result.Spec = bp.Spec;

            if(bp.ApexQ > request.MaxHeightQ)
            {
                // Taller than the brief allows is not a low score, it is a
                // disqualified design.
                result.Failure = ArchFailure.TooLarge;
                result.FailureDetail = "height " + bp.ApexQ + " q";
                // Dropping the blueprint lets this failure count toward the dominant reason in
                // Choose, which groups only blueprint-less candidates.
                result.Blueprint = null;
                return result;
            }
            result.Facts = ArchAnalysis.Analyze(bp);
            // An invalid candidate keeps its blueprint and is scored only for its rejection text.
            // Choose can still make it Best when nothing is usable.
            if(!result.Facts.Valid)
            {
                result.Score = ArchScoring.Score(bp, result.Facts, null);
                result.Failure = ArchFailure.InvalidSpec;
                result.FailureDetail = result.Score.Rejection;
                return result;
            }

            // Without a validator, Structure stays null: there is no reinforcement, and Rank adds
            // no margin.
            if(request.Validator != null)
            {
                Func<string, bool> allowNew = AllowNew(request);
                result.Structure = ArchStructureBridge.Evaluate(bp, request.Catalog,
                    terrain, request.Validator, request.StructureOptions, allowNew);

                // Up to four reinforcement passes, each one re-analysed and
                // re-checked against the validator.
                for(int pass = 0; request.CanReinforce
                    && !result.Structure.Stable && pass < 4
                    && (result.Structure.Report?.Suggestions.Count ?? 0) > 0; pass++)
                {
                    // Each pass reinforces the current blueprint, so additions accumulate. A null
                    // result ends the loop, keeping the last evaluation.
                    ArchBlueprint boosted = ArchStructureBridge.Reinforce(
                        bp, request.Catalog, terrain,
                        result.Structure.Report.Suggestions, out int added, allowNew);
                    if(boosted == null) break;
                    // This pass's count is added to the previous total and written onto the new
                    // structure result, so Reinforcements covers all passes.
                    int carry = result.Structure.Reinforcements + added;
                    bp = boosted;
                    result.Blueprint = bp;
                    result.Facts = ArchAnalysis.Analyze(bp);
                    result.Structure = ArchStructureBridge.Evaluate(bp, request.Catalog,
                        terrain, request.Validator, request.StructureOptions, allowNew);
                    result.Structure.Reinforcements = carry;
                }
            }

            // Scoring runs after reinforcement, with the final facts and structure.
            result.Score = ArchScoring.Score(bp, result.Facts, result.Structure);
            result.Beauty = ArchBeauty.Of(bp, result.Facts).Total;
            Budget(result, request);

            // A Nordic candidate whose materials are out of reach is retried
            // without furnishing.
            if(!result.Affordable && spec.Style == ArchStyle.Nordic
                && (spec.Furnish == null || spec.Furnish.Length != 0))
            {
                ArchSpec bare = spec.Clone();
                bare.Furnish = new string[0];
                ArchCandidate retry = Evaluate(request, bare);
                if(retry.Usable && retry.Affordable) return retry;
            }
            return result;
        }

        // Whether every station in the blueprint is either within reach or
        // placed as a piece of the layout itself.
        static bool HasStation(ArchBlueprint bp, ArchBudget budget)
        {
            // A station counts as placed only through a piece with its prefab outside the Interior
            // and Exterior stages. Budget applies the same test, and the two must stay in step.
            foreach(string st in bp.Stations())
                if(!bp.Pieces.Any(p => p.Prefab == st
                    && p.Stage != ArchStage.Interior && p.Stage != ArchStage.Exterior)
                    && !budget.StationsNearby.Contains(st))
                    return false;
            return true;
        }

        static void Budget(ArchCandidate c, ArchRequest request)
        {
            var bp = c.Blueprint;
            var budget = request.Budget;
            // Ordinal order keeps material lists and traces deterministic.
            foreach(var kv in bp.Cost().OrderBy(k => k.Key, StringComparer.Ordinal))
                c.Materials.Add(new ArchMissing
                {
                    Item = kv.Key,
                    Need = kv.Value,
                    Have = budget.Available(kv.Key)
                });
            // Only items actually short can count as unobtainable.
            foreach(ArchMissing m in c.Materials)
                if(m.Lack > 0 && !budget.Obtainable(m.Item)) c.Unobtainable.Add(m.Item);
            foreach(string st in bp.Stations())
                // A station placed by the layout itself is not a missing
                // station -- it is provided, and its cost says so.
                if(!budget.StationsNearby.Contains(st) && !bp.Pieces.Any(p => p.Prefab == st
                    && p.Stage != ArchStage.Interior && p.Stage != ArchStage.Exterior))
                    c.MissingStations.Add(st);
            if(budget.KnownPieces != null)
                foreach(string p in bp.Pieces.Select(p => p.Prefab).Distinct().OrderBy(p => p, StringComparer.Ordinal))
                    if(!budget.KnownPieces.Contains(p)) c.UnknownPieces.Add(p);
        }

        static void Choose(ArchPlan plan, ArchRequest request)
        {
            var usable = plan.Candidates.Where(c => c.Usable).ToList();
            // This is checked before usability, so an empty enumeration reads as NothingToBuild
            // rather than as a failure.
            if(plan.Candidates.Count == 0)
            {
                plan.Outcome = ArchOutcome.NothingToBuild;
                return;
            }
            if(usable.Count == 0)
            {
                // Name the dominant reason in the plan itself, with its detail, so a
                // contradictory brief reads as one explanation instead of a scatter of
                // per-candidate failures.
                var dominant = plan.Candidates.Where(c => c.Blueprint == null)
                    .GroupBy(c => c.Failure).OrderByDescending(g => g.Count()).FirstOrDefault();
                // A reason is named only when it is unanimous: every candidate lacks a blueprint,
                // with the same failure. One candidate holding a blueprint, such as an invalid
                // one, sends the plan to the fallback below.
                if(dominant != null && dominant.Count() == plan.Candidates.Count)
                {
                    plan.DominantFailure = dominant.Key;
                    plan.Detail = dominant.First().FailureDetail;
                    plan.Outcome = dominant.Key == ArchFailure.MissingPiece ? ArchOutcome.NoPieces
                        : dominant.Key == ArchFailure.TerrainTooSteep || dominant.Key == ArchFailure.Water
                            || dominant.Key == ArchFailure.Blocked || dominant.Key == ArchFailure.NoTerrain
                        ? ArchOutcome.NoSite : ArchOutcome.NoStableDesign;
                    return;
                }
                plan.Outcome = ArchOutcome.NoStableDesign;
                // weakest is the candidate with the highest Score.Total among those still holding
                // a blueprint. When none does, Best is null and Detail is empty.
                ArchCandidate weakest = plan.Candidates.Where(c => c.Blueprint != null)
                    .OrderByDescending(c => c.Score.Total).FirstOrDefault();
                plan.Best = weakest;
                plan.Detail = weakest?.Structure?.FirstFailingPrefab ?? weakest?.FailureDetail ?? "";
                return;
            }

            Func<ArchCandidate, double> rank = Rank;
            // Pack first. A candidate the body can supply now is always preferred to
            // one it needs tools or trips for.
            var affordable = usable.Where(c => c.Affordable)
                .OrderByDescending(rank).ThenBy(c => c.Facts.CostUnits).ThenBy(c => c.Order).ToList();
            if(affordable.Count > 0)
            {
                plan.Best = affordable[0];
                plan.Outcome = ArchOutcome.Ready;
                plan.Trace = "affordable from the pack: " + affordable[0].Spec.Describe();
                return;
            }

            // A genuinely staged option must be visible. The first global winner often
            // requires a workbench, forge or simply more wood; staging can only be
            // offered if a smaller usable alternative is allowed to compete.
            var ordered = usable.OrderByDescending(rank)
                .ThenBy(c => ShortfallUnits(c)).ThenBy(c => c.Order).ToList();
            var obtainable = ordered.Where(c => c.Obtainable).ToList();
            // Obtainable candidates move ahead only when the list is mixed. Each group keeps its
            // rank order.
            if(obtainable.Count > 0 && obtainable.Count < ordered.Count)
                ordered = obtainable.Concat(ordered.Where(c => !c.Obtainable)).ToList();
            ArchCandidate top = ordered[0];
            plan.Best = top;
            plan.Outcome = top.UnknownPieces.Count == 0 && !top.Materials.Any(m => m.Lack > 0)
                ? ArchOutcome.NeedStation : ArchOutcome.NeedMaterials;
            // Missing stations with nothing lacking give NeedStation even when pieces are unknown.
            if(top.MissingStations.Count > 0 && top.Materials.All(m => m.Lack == 0))
                plan.Outcome = ArchOutcome.NeedStation;

            // The materials path: find the best candidate a trip can bring, and say
            // per candidate why each was passed over.
            var why = new Dictionary<ArchCandidate, string>();
            // Staging is tried only on the materials path, down the whole ranked list. The first
            // candidate that stages replaces the top choice and turns the outcome into Ready with
            // Staged set.
            if(plan.Outcome == ArchOutcome.NeedMaterials)
                foreach(ArchCandidate c in ordered)
                {
                    string reason = StageWhy(c, request, out ArchStagePlan steps);
                    why[c] = reason;
                    if(reason.Length == 0)
                    {
                        plan.Best = c;
                        plan.Outcome = ArchOutcome.Ready;
                        plan.Staged = true;
                        plan.Stages = steps;
                        break;
                    }
                }
            // When no candidate stages, Best stays at the top of the ranked list and its
            // unobtainable items become the plan's.
            if(plan.Outcome == ArchOutcome.NeedMaterials && plan.Best != null)
                plan.Unobtainable.AddRange(plan.Best.Unobtainable);
            // This overwrites any trace. Plan's default summary therefore appears only for
            // NothingToBuild and for plans with nothing usable.
            plan.Trace = TraceOf(plan, usable, ordered, why);
        }

        // Whether a candidate can be staged from this body, and if not, the reason.
        public static bool StageFit(ArchCandidate candidate, ArchRequest request, out ArchStagePlan stages)
        {
            return StageWhy(candidate, request, out stages).Length == 0;
        }

        /// <summary>
        /// Checks run from cheapest to costliest, and any early return leaves stages empty. An
        /// empty string means the candidate can be staged.
        /// </summary>
        public static string StageWhy(ArchCandidate candidate, ArchRequest request, out ArchStagePlan stages)
        {
            stages = new ArchStagePlan();
            ArchBudget budget = request.Budget;
            ArchBlueprint bp = candidate.Blueprint;
            if(bp == null) return "no blueprint";
            if(budget.UnitWeightKg == null) return "no weights";
            if(candidate.UnknownPieces.Count > 0) return "unknown pieces";
            if(candidate.MissingStations.Count > 0) return "missing station";
            // A design that fits a single carry needs no staging and is rejected here.
            if(!ArchStaging.IsStaged(bp.Cost(), budget.CarryLimitKg, budget.UnitWeightKg))
                return "not heavier than a pack";
            stages = ArchStaging.Plan(ArchStaging.CostsOf(bp), 0, budget.Available, budget.PackKg,
                budget.CarryLimitKg, budget.UnitWeightKg, budget.CanObtain);
            if(!stages.Known) return "no carry limit";
            if(!stages.Staged) return "not staged";
            if(stages.Unobtainable) return stages.Why.Length > 0 ? stages.Why : "a trip would bring what cannot be brought";
            if(stages.PackFull) return stages.Why.Length > 0 ? stages.Why : "pack full";
            if(!stages.Complete) return "trips do not cover the design";
            return "";
        }

        static string TraceOf(ArchPlan plan, List<ArchCandidate> usable,
            List<ArchCandidate> ordered, Dictionary<ArchCandidate, string> why)
        {
            var sb = new StringBuilder();
            sb.Append(plan.Outcome).Append(plan.Staged ? " (in stages)" : "").Append(": ")
              .Append(plan.Candidates.Count).Append(" designs, ").Append(usable.Count).Append(" usable, ")
              .Append(usable.Count(c => c.Obtainable)).Append(" that the body can supply; best ")
              .Append(plan.Best?.Spec.Describe() ?? "-");
            int shown = 0;
            foreach(ArchCandidate c in ordered)
            {
                // At most eight candidates are listed; a ninth turns into an ellipsis.
                if(shown++ >= 8) { sb.Append(" | ..."); break; }
                var miss = c.Materials.Where(m => m.Lack > 0)
                    .Select(m => m.Item + " " + m.Lack.ToString(CultureInfo.InvariantCulture));
                sb.Append(" | ").Append(c.Spec.Describe()).Append(": lacks ").Append(string.Join(",", miss));
                if(c.Unobtainable.Count > 0) sb.Append("; cannot bring ")
                    .Append(string.Join(",", c.Unobtainable));
                if(c.Reinforcements > 0) sb.Append("; reinforced ")
                    .Append(c.Reinforcements.ToString(CultureInfo.InvariantCulture));
                if(why.TryGetValue(c, out string reason) && reason.Length > 0)
                    sb.Append("; not staged: ").Append(reason);
            }
            return sb.ToString();
        }

        // Total shortfall by weight, for ordering candidates before staging knows
        // what a pack will bring: the layout closest to the body's hands goes first.
        public static double ShortfallUnits(ArchCandidate c)
        {
            // For example, 5 missing of an item weighing 2 and 3 missing of one weighing 4 give
            // 22.
            return c.Materials.Sum(m => (double)m.Lack * ArchAnalysis.ItemWeight(m.Item));
        }

        // The materials left by a candidate as progression goals for the Projects
        // chapter, so it and Build speak about one shortage.
        public static List<ProgressionGoal> MaterialGoals(IEnumerable<ArchMissing> missing)
        {
            var list = new List<ProgressionGoal>();
            // Only items still lacking are listed, in ordinal order, each capped at 10000 units.
            foreach(ArchMissing m in missing.Where(m => m.Lack > 0).OrderBy(m => m.Item, StringComparer.Ordinal))
                list.Add(ProgressionGoal.ForItem(m.Item, Math.Min(10000, m.Lack),
                    ProgressionQuantityMode.NewUnits));
            return list;
        }
    }
}
