/*
 * Judges a structure model by solving its support graph once and turning each node's solved
 * support, liveness and cause of death into a verdict for that piece. It then rolls these into an
 * overall verdict, the first failing piece and the total build cost. On request it also adds rain
 * cover, functional facts, checks for each build stage, and suggestions. Validate builds one
 * StructureScene and passes it through StructureSolver, Assemble and the optional steps in that
 * order, and Assemble hands every verdict to the scene before the rain and facts steps read it.
 * ValidatePlacement judges a clone of the model with the additions appended. Verdicts rank
 * Collapses above Unsafe, Unsafe above Unknown, and Unknown above Stable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// <para>The judgement itself.</para>
    /// <para>The whole structure becomes one graph: every piece asks the pieces beside it whether they have support to spare, a support is
    /// itself a piece that asks, and whatever is held by nothing falls.</para>
    /// </summary>
    public sealed class StructureValidator : IStructureValidator
    {
        public StructureReport Validate(StructureModel model, StructureOptions options)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // Null options mean defaults, and the margin is normalized once so every check below
            // uses the same value.
            options = options ?? new StructureOptions();
            float margin = NormalizeMargin(options.SafetyMargin);
            StructureScene scene = new StructureScene(model);

            // Passing null removes no piece, and every later step reads this solution as the
            // truth.
            StructureSolution truth = StructureSolver.Solve(scene, null);
            StructureReport report = Assemble(scene, truth, options, margin);

            if (options.CheckEveryStage)
            {
                // Each stage is a separate solve of the same scene, so this step costs one extra
                // solve per piece.
                AddStages(scene, report, margin);
            }

            // Suggestions need both the flag and a positive limit. Defect suggestions come only
            // for a rejected report, while functional suggestions are added to accepted reports as
            // well.
            if (options.Suggest && options.MaximumSuggestions > 0)
            {
                if (!report.Accepted)
                {
                    List<StructureSuggestion> defects = StructureAdvisor.Suggest(model, report, options, margin);
                    foreach (StructureSuggestion defect in defects)
                        report.Suggestions.Add(defect);
                }
                StructureAdvisor.AddFunctional(model, report, options, report.Suggestions);
            }

            return report;
        }

        /// <summary>What a placement adds to a shelter. Judges a copy; the live model is never touched.</summary>
        public StructureReport ValidatePlacement(StructureModel model, IReadOnlyList<StructurePiece> additions, StructureOptions options)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            // The additions are cloned too, so neither the caller's model nor the caller's pieces
            // take part in the judgement. Null additions simply judge a copy of the model.
            StructureModel copy = StructureAnalysis.Clone(model);
            if (additions != null)
            {
                foreach (StructurePiece piece in additions)
                    copy.Pieces.Add(piece.Clone());
            }
            return Validate(copy, options);
        }

        // ---------------------------------------------------------------- decisions

        internal static float NormalizeMargin(float margin)
        {
            // NaN or infinite margins fall back to 1.3, and finite margins below 1 are raised to
            // 1, so 0.5 gives 1 while 2 stays 2.
            if (float.IsNaN(margin) || float.IsInfinity(margin))
            {
                return 1.3f;
            }
            return margin < 1f ? 1f : margin;
        }
        /// <summary>
        /// Turns one solution into a full report. The verdict fields depend on the per-piece loop,
        /// and the cost, rain and facts steps run after the scene has been given the verdicts.
        /// </summary>
        internal static StructureReport Assemble(StructureScene scene, StructureSolution solution, StructureOptions options, float margin)
        {
            StructureNode[] nodes = scene.Nodes;
            StructureReport report = new StructureReport { SafetyMargin = margin };

            // how many live pieces lean on each piece
            int[] dependents = new int[nodes.Length];
            // Each live piece adds one to each of its up to two sources, while dead pieces add
            // nothing. A live piece held by A and B raises the counts of both A and B by one.
            for (int i = 0; i < nodes.Length; i++)
            {
                if (!solution.Alive[i])
                {
                    continue;
                }
                if (solution.Source[i] >= 0)
                    dependents[solution.Source[i]]++;
                if (solution.Source2[i] >= 0)
                    dependents[solution.Source2[i]]++;
            }

            // Pieces are added in node order, so a report index equals a node index, and AddRain
            // depends on that.
            for (int i = 0; i < nodes.Length; i++)
                report.Pieces.Add(PieceResult(nodes[i], solution, margin, dependents[i], nodes));

            // The scene receives every piece's verdict in node order before the rain and facts
            // steps read the same scene.
            scene.MarkFallen(report.Pieces.Select(delegate (StructurePieceResult p) { return p.Verdict; }).ToList());

            // The overall verdict is the worst verdict among the pieces, and with no pieces it is
            // Stable.
            report.Verdict = Worst(report.Pieces);
            // Records the first piece in node order that is not Stable, Unknown pieces included.
            // When every piece is stable, the failing fields keep whatever the new report holds.
            for (int i = 0; i < report.Pieces.Count; i++)
            {
                if (report.Pieces[i].Verdict != StructureVerdict.Stable)
                {
                    report.FirstFailingIndex = i;
                    report.FirstFailingId = report.Pieces[i].Id;
                    report.FirstFailingReason = report.Pieces[i].Reason;
                    break;
                }
            }

            // Cost is totalled whether or not the structure stands.
            AddCost(scene, report);
            if (options.IncludeRainModel)
            {
                AddRain(scene, report);
            }
            if (options.IncludeFunctionalFacts)
            {
                StructureFacts.Add(scene, report, options);
            }

            return report;
        }

        private static StructureVerdict Worst(List<StructurePieceResult> pieces)
        {
            // The method returns at the first collapse; otherwise Unsafe outranks Unknown.
            bool unsafe_ = false;
            bool unknown = false;
            foreach (StructurePieceResult piece in pieces)
            {
                if (piece.Verdict == StructureVerdict.Collapses)
                {
                    return StructureVerdict.Collapses;
                }
                if (piece.Verdict == StructureVerdict.Unsafe)
                    unsafe_ = true;
                else if (piece.Verdict == StructureVerdict.Unknown)
                    unknown = true;
            }
            if (unsafe_)
                return StructureVerdict.Unsafe;
            return unknown ? StructureVerdict.Unknown : StructureVerdict.Stable;
        }

        /// <summary>
        /// Where a piece stood and what held it, written as the numbers the game keeps.
        /// </summary>
        private static StructurePieceResult PieceResult(StructureNode node, StructureSolution solution, float margin, int dependents, StructureNode[] all)
        {
            StructurePieceResult result = new StructurePieceResult
            {
                Index = node.Index,
                Id = node.Piece.Id,
                Prefab = node.Piece.Prefab,
                Dependents = dependents,
            };

            // Unknown nodes stop here with no material or support figures, and the reason tells an
            // invalid pose apart from an unknown prefab.
            if (!node.Known)
            {
                result.Verdict = StructureVerdict.Unknown;
                result.Reason = node.ValidPose ? StructureReason.UnknownPrefab : StructureReason.InvalidPose;
                return result;
            }

            StructurePieceTemplate template = node.Template;
            result.Material = template.Material;

            // A known piece outside the graph counts as stable, grounded and resting on a solid,
            // and its support figures are left unset.
            if (!node.InGraph)
            {
                result.Verdict = StructureVerdict.Stable;
                result.Grounded = true;
                result.SolidContact = true;
                return result;
            }

            result.MinSupport = (float)node.Min;
            result.MaxSupport = (float)node.Max;
            // The minimum and maximum come from the node, while the actual support comes from the
            // solution.
            result.Support = (float)solution.Value[node.Index];
            result.Grounded = node.GroundContact;
            result.TerrainContact = node.TerrainContact;
            result.SolidContact = node.SolidContact;
            result.SupportColor = SupportColor(result.Support, result.MinSupport, result.MaxSupport);
            result.CollapseSweep = solution.DeathSweep[node.Index];

            // Supporters are listed only for live pieces, primary source first.
            if (solution.Source[node.Index] >= 0 && solution.Alive[node.Index])
                result.SupportedBy.Add(all[solution.Source[node.Index]].Piece.Id);
            if (solution.Source2[node.Index] >= 0 && solution.Alive[node.Index])
                result.SupportedBy.Add(all[solution.Source2[node.Index]].Piece.Id);

            // ---- falls
            if (!solution.Alive[node.Index])
            {
                result.Verdict = StructureVerdict.Collapses;
                // A death cause of 3 maps to Floating, 2 maps to SupportersCollapse, and any other
                // value maps to BelowMinimumSupport.
                int cause = solution.DeathCause[node.Index];
                result.Reason = cause == 3 ? StructureReason.Floating
                              : cause == 2 ? StructureReason.SupportersCollapse : StructureReason.BelowMinimumSupport;
                return result;
            }

            // ---- a pinned piece below its minimum falls
            if (node.Pinned && template.SupportWear && result.Support < result.MinSupport)
            {
                // A pinned piece can survive the solve, yet it collapses here when its template
                // wears support and its support is below the minimum.
                result.Verdict = StructureVerdict.Collapses;
                result.Reason = StructureReason.BelowMinimumSupport;
                return result;
            }

            // ---- stands on what it should not
            if (template.GroundOnly && !node.TerrainContact)
            {
                // This check comes before the margin test, so a ground-only template that does not
                // touch terrain reports this reason even when its support is also weak.
                result.Verdict = StructureVerdict.Unsafe;
                result.Reason = StructureReason.GroundOnlyViolated;
                return result;
            }

            // ---- stands, but with no assurance - the "weak" case.
            if (template.SupportWear && result.Support + 1e-6f < RequiredSupport(margin, result.MinSupport, result.MaxSupport))
            {
                // Here the piece has at least its minimum but less than the required support, and
                // the 1e-6 tolerance stops values equal up to rounding from failing. With min 10,
                // max 100 and margin 1.3, the piece needs 13, so a support of 12 is Unsafe.
                result.Verdict = StructureVerdict.Unsafe;
                result.Reason = StructureReason.BelowSafetyMargin;
                return result;
            }

            result.Verdict = StructureVerdict.Stable;
            result.Reason = StructureReason.None;
            return result;
        }

        /// <summary>How much support a piece must show before it counts as assured: its minimum times the margin, never above its maximum.</summary>
        public static float RequiredSupport(float margin, float min, float max)
        {
            // Margin 1.3 with min 10 and max 12 gives 12 rather than 13, so a piece at its maximum
            // support always meets the requirement.
            return Math.Min(margin * min, max);
        }
        /// <summary>
        /// The game's bar color.
        /// </summary>
        public static float SupportColor(float support, float min, float max)
        {
            // A result of -1 marks support at or above the maximum. Otherwise the value runs from
            // 0 at the minimum to 1 at half the maximum; with min 10 and max 100 the range is 40,
            // so a support of 30 gives 0.5.
            if (support >= max)
            {
                return -1f;
            }
            float range = max * 0.5f - min;
            // When half the maximum is no more than the minimum, the bar has two states: 1 at or
            // above the minimum, else 0.
            if (range <= 0f)
            {
                return support >= min ? 1f : 0f;
            }
            return Math.Max(0f, Math.Min(1f, (support - min) / range));
        }

        // ---------------------------------------------------------------- cost / rain

        private static void AddCost(StructureScene scene, StructureReport report)
        {
            // The ordinal sorted dictionary sums each item once and emits the TotalCost lines
            // sorted by item name.
            SortedDictionary<string, int> total = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (StructureNode node in scene.Nodes)
            {
                // Unknown pieces and pieces that already exist add no cost.
                if (!node.Known || node.Piece.Existing)
                {
                    continue;
                }
                foreach (StructureCostLine line in node.Template.Cost)
                {
                    // Null lines, empty item names and non-positive amounts are skipped.
                    if (line == null || line.Item.Length == 0 || line.Amount <= 0)
                    {
                        continue;
                    }
                    int have;
                    total.TryGetValue(line.Item, out have);
                    total[line.Item] = have + line.Amount;
                }
            }
            foreach (KeyValuePair<string, int> entry in total)
            {
                report.TotalCost.Add(new StructureCostLine(entry.Key, entry.Value));
            }
        }

        /// <summary>
        /// Whether a place is under cover, and roughly how long it may stand unattended.
        /// </summary>
        private static void AddRain(StructureScene scene, StructureReport report)
        {
            int covered = 0;
            int exposed = 0;
            foreach (StructureNode node in scene.Nodes)
            {
                // Only pieces that are in the graph and whose template wears in rain are counted.
                if (!node.InGraph || !node.Template.RainWear)
                {
                    continue;
                }
                StructurePieceResult residence = report.Pieces[node.Index];
                // A fallen piece gets neither a roof nor rain exposure, and it counts toward
                // neither total.
                if (node.Fallen)
                {
                    residence.HasRoof = false;
                    residence.RainExposed = false;
                    continue;
                }
                V3 overhead = node.Position + new V3(0, node.Template.RoofCheckOffset, 0);
                residence.HasRoof = scene.IsUnderRoof(overhead, node.Index);
                residence.RainExposed = !residence.HasRoof;
                if (residence.HasRoof)
                    covered++;
                else
                    exposed++;
            }

            report.RoofedPieces = covered;
            report.RainExposedPieces = exposed;
            // With no counted pieces coverage is 1, and 3 covered pieces with 1 exposed piece give
            // 0.75.
            report.RoofCoverage = (covered + exposed) == 0 ? 1f : (float)covered / (covered + exposed);

            // The rain chance is the climate's rain fraction clamped to the range 0 to 1, or 0
            // when there is no climate.
            float probability = scene.Model.Climate == null ? 0f : Math.Max(0f, Math.Min(1f, scene.Model.Climate.RainFraction));
            float floorSeconds = StructureGameRules.RainSecondsToFloor(1f);
            // Divides the seconds of rain to the floor by 3600 and then by the chance, so 7200
            // seconds at a chance of 0.5 gives 4 hours. No exposed piece, or no rain, gives
            // infinity.
            report.HoursToRainFloor = exposed == 0 || probability <= 0f ? float.PositiveInfinity : floorSeconds / 3600f / probability;
        }

        // ------------------- every stage

        private static void AddStages(StructureScene scene, StructureReport report, float margin)
        {
            int count = scene.Nodes.Length;
            // Stage n keeps the first n nodes and removes the rest, so the last stage removes
            // nothing and matches the main solve.
            for (int stage = 1; stage <= count; stage++)
            {
                bool[] removed = new bool[count];
                for (int i = stage; i < count; i++)
                    removed[i] = true;

                StructureSolution solution = StructureSolver.Solve(scene, removed);
                StructureStageResult result = new StructureStageResult { PieceCount = stage, Verdict = StructureVerdict.Stable };

                // Only pieces present in the stage are judged, using the same tests as PieceResult
                // except the pinned and ground-only checks.
                for (int i = 0; i < stage; i++)
                {
                    StructureNode node = scene.Nodes[i];
                    StructureVerdict verdict = StructureVerdict.Stable;
                    if (!node.Known)
                    {
                        verdict = StructureVerdict.Unknown;
                    }
                    else if (node.InGraph)
                    {
                        if (!solution.Alive[i])
                        {
                            verdict = StructureVerdict.Collapses;
                        }
                        else if (node.Template.SupportWear && solution.Value[i] + 1e-6 < RequiredSupport(margin, (float)node.Min, (float)node.Max))
                        {
                            verdict = StructureVerdict.Unsafe;
                        }
                    }

                    // Keeps the lowest failing index, because the index is written only while it
                    // is still negative.
                    if (verdict != StructureVerdict.Stable && result.FirstFailingIndex < 0)
                        result.FirstFailingIndex = i;
                    // The stage verdict rises to the worst verdict among its pieces and never
                    // falls back.
                    if (Severity(verdict) > Severity(result.Verdict))
                        result.Verdict = verdict;
                }

                report.Stages.Add(result);
            }
        }
        /// <summary>
        /// Uses the same order as Worst, and any other verdict, Stable included, ranks 0.
        /// </summary>
        internal static int Severity(StructureVerdict verdict)
        {
            switch (verdict)
            {
                case StructureVerdict.Collapses: return 3;
                case StructureVerdict.Unsafe: return 2;
                case StructureVerdict.Unknown: return 1;
                default: return 0;
            }
        }
    }
}
