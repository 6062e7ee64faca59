/*
 * Proposes fixes for a structure whose pieces fail validation, by simulation on copies of the
 * model. Plan validates a working clone each round, picks one failing piece, and builds candidate
 * fixes: stacked pillars or foundations under it, beams to nearby supported pieces, and stronger
 * materials along its support chain. Each candidate is validated on its own trial copy, and the
 * best one is applied to the working clone before the next round. One stopwatch caps candidate
 * evaluation for the whole call. AddFunctional then appends roof, fireplace and terrain
 * suggestions up to the same suggestion cap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class StructureAdvisor
    {
        // The overlap between a grown piece and the new piece beside it. It is used both when columns are placed
        // and when a roof is set on a grown column, so support stays continuous.
        private const double Overlap = 0.05;
        /// <summary>
        /// A column candidate that would need more stacked pieces than this at one footprint point
        /// is dropped.
        /// </summary>
        private const int MaximumStack = 3;

        /// <summary>
        /// One possible fix. It is either added Pieces, with the Suggestion for each at the same
        /// index, or a prefab swap with no pieces. Failing and TargetSupport are filled in by the
        /// trial validation in BestCandidate.
        /// </summary>
        private sealed class Candidate
        {
            public StructurePiece ReplacePrefabOf;          // the piece an upgrade replaces
            public readonly List<StructurePiece> Pieces = new List<StructurePiece>();
            public readonly List<StructureSuggestion> Suggestions = new List<StructureSuggestion>();
            public int Failing;
            /// <summary>
            /// Sum of every cost line's Amount, whatever the item, so different materials count
            /// alike when Better breaks a tie.
            /// </summary>
            public int Cost;
            public double TargetSupport;
            public double TotalSupport;
            public string ReplacementPrefab = "";
        }

        /// <summary>
        /// Shorthand for Plan that keeps only the ordered suggestions.
        /// </summary>
        public static List<StructureSuggestion> Suggest(StructureModel model, StructureReport report,
            StructureOptions options, float margin)
        {
            return Plan(model, options, margin).Suggestions;
        }

        /// <summary>The complete advice: suggestions in build order and the structure after they are built (tasks
        /// t3244, t3259).</summary>
        public static StructureAdvice Plan(StructureModel model, StructureOptions options, float margin)
        {
            StructureAdvice advice = new StructureAdvice();
            // The rounds add pieces and change prefabs, so they work on a clone and the caller's
            // model stays as it was.
            StructureModel working = StructureAnalysis.Clone(model);
            // Validation inside the advisor checks only structure at the given margin, with
            // suggestions, rain and functional facts switched off.
            StructureOptions plain = new StructureOptions
            {
                SafetyMargin = margin,
                Suggest = false,
                IncludeRainModel = false,
                IncludeFunctionalFacts = false,
            };
            StructureValidator validator = new StructureValidator();
            int evaluated = 0;
            int priority = 0;
            // Time is also bounded per call, not only per evaluation: the candidate count is small today, but a
            // loop over many unstable columns must not take an unbounded amount of the frame.
            Stopwatch clock = Stopwatch.StartNew();
            // A negative limit is clamped to zero. Candidates are then tried only while the
            // elapsed whole milliseconds still read zero.
            long budget = Math.Max(0, options.MaximumMilliseconds);

            // Each round adds at least one suggestion or breaks, so the round count can never
            // exceed the suggestion cap.
            for (int round = 0; round < Math.Max(0, options.MaximumSuggestions) &&
                                advice.Suggestions.Count < Math.Max(0, options.MaximumSuggestions); round++)
            {
                // Validated again every round because the previous round changed the working
                // model.
                StructureReport underLimit = validator.Validate(working, plain);
                List<int> failing = Failing(underLimit);
                if (failing.Count == 0)
                    break;

                // The scene and solution reflect the working model as it is now. Brace candidates
                // use them to find supported neighbours, and upgrade candidates use them to follow
                // the support chain.
                StructureScene scene = new StructureScene(working);
                StructureSolution solution = StructureSolver.Solve(scene, null);
                int target = PickTarget(underLimit);
                if (target < 0)
                    break;

                Candidate best = BestCandidate(working, scene, solution, underLimit, target, plain, margin,
                    ref evaluated, clock, budget);
                if (best == null)
                {
                    // A ShortenSpan hint for the target is the last suggestion when no candidate
                    // helps.
                    advice.Suggestions.Add(Generic(underLimit, target, priority++));
                    break;                      // no candidate fixes anything; do not invent more
                }
                if (best.ReplacePrefabOf != null)
                {
                    foreach (StructureSuggestion s in best.Suggestions)
                    {
                        s.Priority = priority++;
                        advice.Suggestions.Add(s);
                    }
                    // ReplacePrefabOf points at the piece inside working itself, so the next round
                    // validates the upgraded prefab.
                    best.ReplacePrefabOf.Prefab = best.ReplacementPrefab;   // the simulated upgrade takes effect
                }
                else
                {
                    // Column pieces come bottom first, so when the cap cuts a stack short, the
                    // lower pieces are the ones kept.
                    for (int i = 0; i < best.Pieces.Count && advice.Suggestions.Count < options.MaximumSuggestions; i++)
                    {
                        best.Suggestions[i].Priority = priority++;
                        advice.Suggestions.Add(best.Suggestions[i]);
                        // The candidate's own piece objects go into the model. The trials only
                        // used clones of them.
                        working.Pieces.Add(best.Pieces[i]);
                        advice.AddedPieces.Add(best.Pieces[i]);
                    }
                }
            }

            advice.Resulting = working;
            // Checked once more after the last change, because the loop can end on the cap while
            // pieces still fail.
            advice.ResultingStable = Failing(validator.Validate(working, plain)).Count == 0;
            return advice;
        }

        /// <summary>The functional checklist (v2.4): roofs, smoke, terrain (tasks t3259, t3260).</summary>
        public static void AddFunctional(StructureModel model, StructureReport report, StructureOptions options,
            List<StructureSuggestion> into)
        {
            // Remaining room under the shared cap. When the list is already full, nothing is
            // added.
            int allowed = Math.Max(0, options.MaximumSuggestions) - into.Count;
            if (allowed <= 0)
                return;
            // Priorities continue after the suggestions already in the list.
            int priority = into.Count;

            // Wetting precedes the facts it explains.
            if (options.IncludeRainModel && report.RainExposedPieces > 0 && allowed > 0)
            {
                // Finds the rain-wearing, rain-exposed piece whose highest collider is highest.
                // report.Pieces is read by the node's Index.
                StructureScene current = new StructureScene(model);
                StructureNode high = null;
                foreach (StructureNode n in current.Nodes)
                    if (n.InGraph && n.Template.RainWear && report.Pieces[n.Index].RainExposed &&
                        (high == null || TopOf(n) > TopOf(high)))
                        high = n;
                if (high != null)
                {
                    StructureSuggestion s = new StructureSuggestion
                    { Kind = StructureSuggestionKind.AddRoof, ForPieceId = high.Piece.Id, Priority = priority++,
                        Position = high.Piece.Position };
                    // Templates are sorted strongest material first, so LastOrDefault takes a roof
                    // of the weakest material, the last by name among equals.
                    StructurePieceTemplate roof = TemplatesOf(model, StructureRole.Roof).LastOrDefault();
                    if (roof != null)
                    {
                        double low; double top2;
                        VerticalExtent(roof, out low, out top2);
                        // The position lifts the roof so that its lowest collider face sits
                        // Overlap below the column's highest collider. Example: top 2.40 and low
                        // -0.10 give Y 2.45.
                        s.Prefab = roof.Prefab;
                        // The roof's placement height aligns its lower face with the column top, so it is not
                        // simply floor + height when the column has been grown.
                        s.Position = new StructureVec3(high.Piece.Position.X,
                            (float)(TopOf(high) - Overlap - low), high.Piece.Position.Z);
                        // Cost lines are copied, so the suggestion does not share the template's
                        // list.
                        foreach (StructureCostLine c in roof.Cost)
                            s.Cost.Add(new StructureCostLine(c.Item, c.Amount));
                    }
                    // The suggestion is added even without a roof template. It then keeps the
                    // piece's own position and no prefab.
                    into.Add(s);
                    allowed--;
                }
            }

            // Facts are handled in report order until the cap is reached.
            foreach (StructureFact fact in report.Facts)
            {
                if (allowed <= 0)
                    return;
                if (fact.Satisfied)
                    continue;
                StructureSuggestionKind? kind = null;
                // Roof facts for stations and beds map to AddRoof, blocked fire or smoke to
                // MoveFireplace, and a terrain gap to LevelTerrain. Other keys are ignored.
                if (fact.Key == "structure.fact.station_no_roof" || fact.Key == "structure.fact.station_exposed"
                    || fact.Key == "structure.fact.bed_no_roof" || fact.Key == "structure.fact.bed_exposed")
                    kind = StructureSuggestionKind.AddRoof;
                else if (fact.Key == "structure.fact.fire_blocked" || fact.Key == "structure.fact.smoke_blocked")
                    kind = StructureSuggestionKind.MoveFireplace;
                else if (fact.Key == "structure.fact.terrain_gap")
                    kind = StructureSuggestionKind.LevelTerrain;
                if (kind == null)
                    continue;
                // A suggestion of the same kind for the same piece is not added twice. This also
                // skips the roof already proposed above for the highest exposed piece.
                if (into.Any(x => x.Kind == kind.Value && x.ForPieceId == fact.PieceId))
                    continue;
                // When the piece is not found, the suggestion gets an empty prefab and the zero
                // position.
                StructurePiece q = model.Find(fact.PieceId);
                into.Add(new StructureSuggestion
                {
                    Kind = kind.Value, ForPieceId = fact.PieceId, Prefab = (q != null ? q.Prefab : null) ?? "",
                    Position = q != null ? q.Position : StructureVec3.Zero, Priority = priority++,
                });
                allowed--;
            }
        }

        /// <summary>
        /// Highest MaxY over the node's colliders, or double.MinValue when it has none.
        /// </summary>
        private static double TopOf(StructureNode node)
        {
            double high = double.MinValue;
            foreach (Obb box in node.Colliders) high = Math.Max(high, box.MaxY);
            return high;
        }

        /// <summary>
        /// Indices of pieces judged Collapses or Unsafe. Plan uses an empty result as the stop
        /// condition.
        /// </summary>
        private static List<int> Failing(StructureReport report)
        {
            List<int> failing = new List<int>();
            for (int i = 0; i < report.Pieces.Count; i++)
                if (report.Pieces[i].Verdict == StructureVerdict.Collapses ||
                    report.Pieces[i].Verdict == StructureVerdict.Unsafe)
                    failing.Add(i);
            return failing;
        }

        /// <summary>
        /// Returns the first failing piece whose reason is Floating, BelowMinimumSupport or
        /// BelowSafetyMargin, otherwise the first failing piece, and -1 when nothing fails.
        /// Example: pieces 2 and 5 fail and only 5 is Floating, so the result is 5.
        /// </summary>
        private static int PickTarget(StructureReport report)
        {
            int worst = -1;
            for (int i = 0; i < report.Pieces.Count; i++)
            {
                StructurePieceResult p = report.Pieces[i];
                if (p.Verdict != StructureVerdict.Collapses && p.Verdict != StructureVerdict.Unsafe)
                    continue;
                if (worst < 0) worst = i;
                if (p.Reason == StructureReason.Floating || p.Reason == StructureReason.BelowMinimumSupport
                    || p.Reason == StructureReason.BelowSafetyMargin)
                    return i;
            }
            return worst;
        }

        /// <summary>
        /// Builds every kind of candidate for the target, trials each one, and returns the best, or
        /// null when none helps or the target node is not Known.
        /// </summary>
        private static Candidate BestCandidate(StructureModel working, StructureScene scene,
            StructureSolution solution, StructureReport report, int target, StructureOptions plain, float margin,
            ref int counter, Stopwatch clock, long budget)
        {
            List<Candidate> candidates = new List<Candidate>();
            StructureNode targetNode = scene.Nodes[target];
            if (!targetNode.Known)
                return null;

            // The counter is passed by ref, so suggested piece ids keep rising across candidates
            // and rounds.
            candidates.AddRange(PillarCandidates(working, scene, targetNode, ref counter));
            candidates.AddRange(FoundationCandidates(working, scene, targetNode, ref counter));
            candidates.AddRange(BraceCandidates(working, scene, solution, targetNode, ref counter));
            candidates.AddRange(UpgradeCandidates(working, scene, solution, targetNode));

            StructureValidator validator = new StructureValidator();
            int failingBefore = Failing(report).Count;
            double supportBefore = report.Pieces[target].Support;
            Candidate best = null;

            foreach (Candidate candidate in candidates)
            {
                // The clock started in Plan, so the budget covers all rounds together, not each
                // pass on its own.
                if (clock.ElapsedMilliseconds > budget)
                    break;          // the best candidate so far (or none) is what the pass returns
                // Candidate pieces are cloned into the trial, so the originals stay untouched for
                // Plan to add.
                StructureModel trial = StructureAnalysis.Clone(working);
                foreach (StructurePiece p in candidate.Pieces)
                    trial.Pieces.Add(p.Clone());
                if (candidate.ReplacePrefabOf != null)
                {
                    // The upgrade is applied to the trial's copy, found by id, and not to the
                    // working piece.
                    StructurePiece host = trial.Pieces.FirstOrDefault(p => p.Id == candidate.ReplacePrefabOf.Id);
                    if (host != null)
                        host.Prefab = candidate.ReplacementPrefab;
                }

                StructureReport after = validator.Validate(trial, plain);
                candidate.Failing = Failing(after).Count;
                StructurePieceResult targetAfter = after.Pieces[target];
                // A collapsed target scores -1, below any non-negative support.
                candidate.TargetSupport = targetAfter.Verdict == StructureVerdict.Collapses ? -1 : targetAfter.Support;
                candidate.TotalSupport = after.Pieces.Sum(p => p.Support);

                // A candidate is rejected when it raises the failing count. It is also rejected
                // when it keeps the count, does not raise the target's support by more than 1e-6,
                // and does not turn a non-Stable target Stable. Example: 3 failing before and
                // after, support 0.40 to 0.40, and the target is still Unsafe, so it is rejected.
                if (candidate.Failing > failingBefore)
                    continue;                                               // makes more pieces fail
                if (candidate.Failing == failingBefore && candidate.TargetSupport <= supportBefore + 1e-6 &&
                    (targetAfter.Verdict != StructureVerdict.Stable || report.Pieces[target].Verdict == StructureVerdict.Stable))
                    continue;                                               // no gain for the target
                if (best == null || Better(candidate, best))
                    best = candidate;
            }

            // Every suggestion of the chosen candidate records the same gain. A collapsed result
            // gives -1 minus the earlier support.
            if (best != null)
                foreach (StructureSuggestion s in best.Suggestions)
                    s.SupportGain = (float)(best.TargetSupport - supportBefore);
            return best;
        }

        /// <summary>
        /// Orders candidates by fewer failing pieces, then fewer added pieces, then higher target
        /// support, then lower cost. On a full tie the earlier candidate stays, so pillars win over
        /// foundations, braces and upgrades.
        /// </summary>
        private static bool Better(Candidate a, Candidate b)
        {
            if (a.Failing != b.Failing) return a.Failing < b.Failing;
            if (a.Pieces.Count != b.Pieces.Count) return a.Pieces.Count < b.Pieces.Count;
            if (Math.Abs(a.TargetSupport - b.TargetSupport) > 1e-6) return a.TargetSupport > b.TargetSupport;
            return a.Cost < b.Cost;
        }

        private static StructureSuggestion Generic(StructureReport report, int target, int priority)
        {
            StructurePieceResult p = report.Pieces[target];
            return new StructureSuggestion
            {
                Kind = StructureSuggestionKind.ShortenSpan, Prefab = p.Prefab, ForPieceId = p.Id,
                Priority = priority,
            };
        }

        /// <summary>
        /// Catalog templates of one role that have wear and at least one collider, sorted by
        /// descending MaterialPower, then by prefab name in ordinal order.
        /// </summary>
        private static IEnumerable<StructurePieceTemplate> TemplatesOf(StructureModel model, StructureRole role)
        {
            List<StructurePieceTemplate> found = new List<StructurePieceTemplate>();
            foreach (string prefab in model.Catalog.Prefabs)
            {
                StructurePieceTemplate t;
                if (model.Catalog.TryGet(prefab, out t) && t != null && t.Role == role &&
                    t.HasWearNTear && t.Colliders.Count > 0)
                    found.Add(t);
            }
            found.Sort((a, b) =>
            {
                int power = MaterialPower(b.Material).CompareTo(MaterialPower(a.Material));
                return power != 0 ? power : string.CompareOrdinal(a.Prefab, b.Prefab);
            });
            return found;
        }

        /// <summary>
        /// A material's strength is its MaxSupport in the material table. Both sorting and upgrade
        /// eligibility use it.
        /// </summary>
        internal static double MaterialPower(StructureMaterial material)
        {
            return StructureMaterialTable.Get(material).MaxSupport;
        }

        /// <summary>
        /// Lowest and highest Y of the template's colliders in its own space. With no colliders the
        /// values stay at MaxValue and MinValue.
        /// </summary>
        private static void VerticalExtent(StructurePieceTemplate template, out double low, out double high)
        {
            low = double.MaxValue;
            high = double.MinValue;
            foreach (StructureBox b in template.Colliders)
            {
                Obb o = Obb.Create(V3.From(b.Center), Quat.From(b.Rotation), V3.From(b.Size));
                low = Math.Min(low, o.MinY);
                high = Math.Max(high, o.MaxY);
            }
        }

        /// <summary>
        /// Pillars are tried under the target's centre and four inset corners.
        /// </summary>
        private static IEnumerable<Candidate> PillarCandidates(StructureModel working, StructureScene scene,
            StructureNode target, ref int counter)
        {
            return ColumnCandidates(working, scene, target, StructureRole.Pillar, StructureSuggestionKind.AddPillar,
                true, ref counter);
        }

        /// <summary>
        /// Foundations are tried only under the target's centre.
        /// </summary>
        private static IEnumerable<Candidate> FoundationCandidates(StructureModel working, StructureScene scene,
            StructureNode target, ref int counter)
        {
            return ColumnCandidates(working, scene, target, StructureRole.Foundation,
                StructureSuggestionKind.AddFoundation, false, ref counter);
        }

        private static IEnumerable<Candidate> ColumnCandidates(StructureModel working, StructureScene scene,
            StructureNode target, StructureRole role, StructureSuggestionKind kind, bool corners, ref int counter)
        {
            List<Candidate> result = new List<Candidate>();
            IStructureTerrain terrain = working.Terrain;
            if (terrain == null)
                return result;                  // no land model, no invented columns

            // The piece being supported, and its lowest face.
            Obb? box = null;
            // The target's lowest collider is the face the columns must reach.
            foreach (Obb o in target.Colliders)
                if (!box.HasValue || o.MinY < box.Value.MinY)
                    box = o;
            if (!box.HasValue)
                return result;

            List<V3> footprint = new List<V3>();
            // Only X and Z of footprint points are used: ground and underside heights are sampled
            // there.
            V3 c = new V3(box.Value.C.X, 0, box.Value.C.Z);
            footprint.Add(c);
            if (corners)
            {
                // Corners sit 0.2 inside the half extents along the box's own axes, but at least
                // 0.15 from the centre. Example: Hx 1.0 gives 0.8, and Hx 0.3 gives 0.15.
                double hx = Math.Max(0.15, box.Value.Hx - 0.2);
                double hz = Math.Max(0.15, box.Value.Hz - 0.2);
                for (int i = -1; i <= 1; i += 2)
                    for (int j = -1; j <= 1; j += 2)
                        footprint.Add(box.Value.C + box.Value.Ax * (hx * i) + box.Value.Az * (hz * j));
            }

            // At most the six strongest templates of the role are tried.
            List<StructurePieceTemplate> choices = TemplatesOf(working, role).Take(6).ToList();
            int stack = 0;
            foreach (StructurePieceTemplate structural in choices)
            {
                double low, high;
                VerticalExtent(structural, out low, out high);
                double height = high - low;
                // A template under 0.2 tall is skipped, because stacking it could never gain
                // height past the overlap.
                if (height < 0.2)
                    continue;
                foreach (V3 p in footprint)
                {
                    double ground = terrain.HeightAt((float)p.X, (float)p.Z);
                    double soffit;
                    // Reads the box's underside at this point. If the vertical line misses the
                    // box, its overall MinY is used instead.
                    if (!box.Value.VerticalExtent(p.X, p.Z, out soffit, out high))
                        soffit = box.Value.MinY;
                    double gap = soffit - ground;
                    if (gap < 0.10)
                        continue;           // already supported or touching
                    // Pieces needed so the stack spans the gap with each joint overlapping.
                    // Example: gap 2.0 and height 1.0 give ceil(2.05 / 0.95) = 3, and gap 0.5 with
                    // height 2.0 give 1.
                    int count = (int)Math.Ceiling((gap + Overlap) / (height - Overlap));
                    if (count < 1 || count > MaximumStack)
                        continue;

                    Candidate candidate = new Candidate();
                    // Stack down from the soffit: each piece's bottom, plus the overlap, is the next piece's top.
                    double top = soffit + Overlap;
                    for (int i = 0; i < count; i++)
                    {
                        // posY is the piece's bottom. Subtracting low turns it into the template
                        // origin. Example: top 2.05, height 2.0 and low -1.0 give bottom 0.05 and
                        // position Y 1.05.
                        double posY = top - height;
                        StructurePiece piece = new StructurePiece("suggest-" + (++counter + stack),
                            structural.Prefab, new StructureVec3((float)p.X, (float)(posY - low), (float)p.Z),
                            StructureQuat.Identity);
                        candidate.Pieces.Add(piece);
                        StructureSuggestion s = new StructureSuggestion
                        {
                            Kind = kind, Prefab = structural.Prefab, Position = piece.Position, Yaw = 0f,
                            ForPieceId = target.Piece.Id,
                        };
                        foreach (StructureCostLine amount in structural.Cost)
                        {
                            s.Cost.Add(new StructureCostLine(amount.Item, amount.Amount));
                            candidate.Cost += amount.Amount;
                        }
                        candidate.Suggestions.Add(s);
                        top = posY + Overlap;
                    }
                    stack++;
                    // Pieces were made top down, so they are reversed to put the bottom piece,
                    // which is built first, at the front.
                    candidate.Pieces.Reverse();
                    candidate.Suggestions.Reverse();
                    result.Add(candidate);
                }
            }
            return result;
        }

        /// <summary>
        /// Proposes one beam from the target towards each of the three nearest supporting pieces,
        /// using up to four beam templates.
        /// </summary>
        private static IEnumerable<Candidate> BraceCandidates(StructureModel working, StructureScene scene,
            StructureSolution solution, StructureNode target, ref int counter)
        {
            List<Candidate> result = new List<Candidate>();
            List<StructurePieceTemplate> beams = TemplatesOf(working, StructureRole.Beam).Take(4).ToList();
            if (beams.Count == 0)
                return result;

            List<StructureNode> sources = new List<StructureNode>();
            // A source is alive in the solution and either touches the ground or holds at least
            // half its maximum support.
            foreach (StructureNode n in scene.Nodes)
                if (n != target && n.InGraph && solution.Alive[n.Index] && (n.GroundContact ||
                    solution.Value[n.Index] >= n.Max * 0.5))
                    sources.Add(n);
            sources.Sort((a, b) => V3.Distance(a.Com, target.Com).CompareTo(V3.Distance(b.Com, target.Com)));

            int counter2 = 0;
            foreach (StructurePieceTemplate beam in beams)
            {
                V3 axis;
                double length;
                LongestAxis(beam, out axis, out length);
                foreach (StructureNode source in sources.Take(3))
                {
                    V3 d = source.Com - target.Com;
                    double d0 = d.Length;
                    // A beam is proposed only when the centres are at least 0.2 apart and no
                    // farther than the beam's longest extent plus 0.1.
                    if (d0 < 0.2 || d0 > length + 0.1)
                        continue;       // too close, or farther than the beam reaches
                    V3 dir = d.Normalized();
                    V3 mid = target.Com + d * 0.5;

                    // Centred between the two pieces, its long axis turned along the line joining them.
                    Quat rot = FromTo(axis, dir);
                    StructurePiece piece = new StructurePiece("suggest-" + (++counter + counter2), beam.Prefab,
                        mid.ToPublic(), new StructureQuat((float)rot.X, (float)rot.Y, (float)rot.Z, (float)rot.W));
                    Candidate candidate = new Candidate();
                    candidate.Pieces.Add(piece);
                    StructureSuggestion s = new StructureSuggestion
                    {
                        Kind = StructureSuggestionKind.AddBeam, Prefab = beam.Prefab, Position = piece.Position,
                        ForPieceId = target.Piece.Id,
                    };
                    foreach (StructureCostLine amount in beam.Cost)
                    {
                        s.Cost.Add(new StructureCostLine(amount.Item, amount.Amount));
                        candidate.Cost += amount.Amount;
                    }
                    candidate.Suggestions.Add(s);
                    counter2++;
                    result.Add(candidate);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the rotated local axis of the single largest full collider size in the template.
        /// With no colliders it stays the X axis with length 0.
        /// </summary>
        private static void LongestAxis(StructurePieceTemplate template, out V3 axis, out double length)
        {
            axis = new V3(1, 0, 0);
            length = 0;
            foreach (StructureBox b in template.Colliders)
            {
                Quat q = Quat.From(b.Rotation);
                double[] extent = { b.Size.X, b.Size.Y, b.Size.Z };
                V3[] basis = { q.Rotate(new V3(1, 0, 0)), q.Rotate(new V3(0, 1, 0)), q.Rotate(new V3(0, 0, 1)) };
                for (int i = 0; i < 3; i++)
                    if (extent[i] > length) { length = extent[i]; axis = basis[i]; }
            }
        }

        /// <summary>
        /// Shortest-arc rotation taking one direction to another. Example: X to Y gives d 0, axis Z
        /// and angle 90 degrees, so the result is (0, 0, 0.707, 0.707).
        /// </summary>
        internal static Quat FromTo(V3 from, V3 to)
        {
            from = from.Normalized();
            to = to.Normalized();
            double d = from.Dot(to);
            if (d > 0.999999)
                return new Quat(0, 0, 0, 1);
            if (d < -0.999999)
            {
                // Opposite directions: the axis is free; pick any perpendicular.
                V3 side = Math.Abs(from.X) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0);
                V3 axis = V3.Cross(from, side).Normalized();
                // A half-turn about the perpendicular axis: sin 90 degrees is 1 and cos is 0.
                return new Quat(axis.X, axis.Y, axis.Z, 0);
            }
            V3 cross = V3.Cross(from, to).Normalized();
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, d)));
            double half = Math.Sin(angle / 2);
            return new Quat(cross.X * half, cross.Y * half, cross.Z * half, Math.Cos(angle / 2));
        }

        private static IEnumerable<Candidate> UpgradeCandidates(StructureModel working, StructureScene scene,
            StructureSolution solution, StructureNode target)
        {
            List<Candidate> result = new List<Candidate>();

            // The target and the pieces along the chain its support comes from.
            List<StructureNode> chain = new List<StructureNode> { target };
            // Follows solution.Source from the target for at most three hops, stopping at -1, at a
            // self-reference or at a node already in the chain, so the chain holds at most four
            // nodes.
            for (int hop = 0; hop < 3; hop++)
            {
                int source = solution.Source[chain.Last().Index];
                if (source < 0 || source == chain.Last().Index ||
                    chain.Any(c => c.Index == source))
                    break;
                chain.Add(scene.Nodes[source]);
            }

            foreach (StructureNode node in chain)
            {
                if (!node.Known)
                    continue;
                double volume = Volume(node.Template);
                // T3: only the same role may stand in that role, and a support is not replaced by less.
                foreach (string prefab in working.Catalog.Prefabs)
                {
                    StructurePieceTemplate upgrade;
                    // An upgrade must be another catalog prefab with wear, the same role, and
                    // strictly greater material power.
                    if (prefab == node.Piece.Prefab || !working.Catalog.TryGet(prefab, out upgrade) ||
                        upgrade == null || upgrade.Role != node.Template.Role ||
                        !upgrade.HasWearNTear || MaterialPower(upgrade.Material) <= MaterialPower(node.Template.Material))
                        continue;
                    double uv = Volume(upgrade);
                    // Total collider volumes must lie within 35% of the old one. Example: old 1.0
                    // and new 1.3 pass, but new 1.4 fails.
                    if (volume <= 0 || uv <= 0 || Math.Abs(uv - volume) / volume > 0.35)
                        continue;       // only where the old one fitted

                    // The swap targets the working piece with this node's id, not the scene's
                    // copy, so Plan can apply it directly.
                    Candidate candidate = new Candidate
                    {
                        ReplacePrefabOf = working.Pieces.First(p => p.Id == node.Piece.Id),
                        ReplacementPrefab = upgrade.Prefab,
                    };
                    // Prefab names the piece to replace, which may be a link in the chain, while
                    // ForPieceId stays the failing target it is meant to help.
                    StructureSuggestion s = new StructureSuggestion
                    {
                        Kind = StructureSuggestionKind.UpgradeMaterial, Prefab = node.Piece.Prefab,
                        ReplacementPrefab = upgrade.Prefab, Position = node.Piece.Position,
                        ForPieceId = target.Piece.Id,
                    };
                    foreach (StructureCostLine amount in upgrade.Cost)
                    {
                        s.Cost.Add(new StructureCostLine(amount.Item, amount.Amount));
                        candidate.Cost += amount.Amount;
                    }
                    candidate.Suggestions.Add(s);
                    result.Add(candidate);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the absolute box volumes of all colliders. Overlapping boxes are counted once each.
        /// </summary>
        private static double Volume(StructurePieceTemplate template)
        {
            double v = 0;
            foreach (StructureBox b in template.Colliders)
                v += Math.Abs(b.Size.X * (double)b.Size.Y * b.Size.Z);
            return v;
        }
    }
}
