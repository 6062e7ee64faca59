/*
 * Searches for a building site by trying candidate offsets around an anchor, one per Step call,
 * all facing the yaw fixed in the constructor. A candidate must have ground and no refusal from
 * the world before ArchPlanner plans a copy of the request for it, using the world's catalog,
 * validator, budget and local terrain. A Ready plan ends the search at once, as do the outcomes
 * for missing materials, a missing station or no pieces. Otherwise the failure is tallied and the
 * first usable design is kept. At the attempt limit, Finish returns that kept design, or builds a
 * failed plan from the most frequent failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The site a search settled on, and the plan made for it.</summary>
    public sealed class ArchSiteChoice
    {
        public ArchSiteFrame Frame;
        /// <summary>
        /// Index of the candidate this choice came from. Finish sets it to -1 when no site was
        /// chosen, so Moved is false then and for attempt 0.
        /// </summary>
        public int Attempt;
        public int Inspected;
        public float OffsetMetres;
        public bool Moved { get { return Attempt > 0; } }
        public ArchPlan Plan = new ArchPlan();
    }

    /// <summary>
    /// Walks candidate sites around an anchor, one per step. Each site is planned until one succeeds.
    /// When the attempts run out, the search falls back to the first site with a usable design,
    /// or else reports the most common failure.
    /// </summary>
    public sealed class ArchSiteSearch
    {
        readonly ArchRequest request;
        readonly IArchSiteWorld world;
        readonly float anchorX;
        readonly float anchorZ;
        readonly float yaw;
        int attempt;
        /// <summary>
        /// The first choice whose best design was usable but not Ready. Later usable choices never
        /// replace it.
        /// </summary>
        ArchSiteChoice fallback;

        public bool Done { get; private set; }
        public ArchSiteChoice Result { get; private set; }
        public int Inspected { get; private set; }
        public readonly Dictionary<ArchFailure, int> Failures = new Dictionary<ArchFailure, int>();
        /// <summary>
        /// At most six distinct refusal texts. They feed Describe and the Detail of a failed plan,
        /// but are never counted in Failures.
        /// </summary>
        public readonly List<string> Refusals = new List<string>();

        public ArchSiteSearch(ArchRequest request, IArchSiteWorld world, float anchorX, float anchorZ, float towardX, float towardZ)
        {
            this.request = request ?? throw new ArgumentNullException(nameof(request));
            this.world = world ?? throw new ArgumentNullException(nameof(world));
            this.anchorX = anchorX;
            this.anchorZ = anchorZ;
            yaw = EntranceYaw(anchorX, anchorZ, towardX, towardZ);
        }

        /// <summary>The yaw that turns the entrance toward a point, snapped to 22.5 degrees.</summary>
        public static float EntranceYaw(float x, float z, float towardX, float towardZ)
        {
            float dx = towardX - x;
            float dz = towardZ - z;
            // With both differences under 0.001 there is no direction to face, so the yaw is 0.
            if (Math.Abs(dx) < 0.001f && Math.Abs(dz) < 0.001f) return 0f;
            double degrees = Math.Atan2(-dx, -dz) * 180.0 / Math.PI;
            // The angle is snapped to the nearest 22.5 and then brought into 0 to 360. For a
            // target one unit along +X, Atan2(-1, -0) gives -90 degrees, which becomes 270.
            return (float)((Math.Round(degrees / 22.5) * 22.5 % 360.0 + 360.0) % 360.0);
        }

        public float Yaw { get { return yaw; } }

        /// <summary>Tries the next site; true once the search is done.</summary>
        public bool Step()
        {
            if (Done) return true;
            // The limit is checked before any work, so the Step after the last attempt only
            // finishes the search.
            if (attempt >= BuildingSiteSearch.AttemptLimit)
            {
                Finish();
                return true;
            }
            float offsetX, offsetZ;
            BuildingSiteSearch.Offset(attempt, yaw, out offsetX, out offsetZ);
            float x = anchorX + offsetX;
            float z = anchorZ + offsetZ;
            // tried keeps this step's index while attempt already points at the next candidate, so
            // every early return below still moves the search on.
            int tried = attempt++;
            Inspected++;

            float ground;
            // A site with no ground counts as NoTerrain, and the next Step tries the following
            // candidate.
            if (!world.TryGround(x, z, out ground))
            {
                Count(ArchFailure.NoTerrain);
                return false;
            }
            var frame = new ArchSiteFrame(x, ground, z, yaw);
            string refusal = world.SiteRefusal(frame);
            if (refusal.Length > 0)
            {
                if (Refusals.Count < 6 && !Refusals.Contains(refusal)) Refusals.Add(refusal);
                return false;
            }

            // The planner gets only this frame's terrain. The lambda asks the world for it per
            // spec, centred on the frame.
            ArchPlan plan = ArchPlanner.Plan(new ArchRequest
            {
                Kind = request.Kind,
                WidthMetres = request.WidthMetres,
                DepthMetres = request.DepthMetres,
                Entrance = request.Entrance,
                StylePreference = request.StylePreference,
                Catalog = world.Catalog,
                Terrain = new ArchFlatTerrain(0),
                TerrainFor = spec =>
                {
                    int cols, rows;
                    ArchGenerator.CellsOf(spec, out cols, out rows);
                    // The half-extents are half of cols*8 and rows*8. A 3 by 2 cell spec asks for
                    // 12 and 8.
                    return world.TerrainFor(frame, cols * 8 / 2, rows * 8 / 2);
                },
                Validator = world.Validator,
                StructureOptions = request.StructureOptions,
                Budget = world.Budget,
                Candidates = request.Candidates,
                Seed = request.Seed,
                CanReinforce = request.CanReinforce,
                Extras = request.Extras,
                AllowStationPrelude = request.AllowStationPrelude,
                MaxHeightQ = request.MaxHeightQ
            });
            var choice = new ArchSiteChoice
            {
                Plan = plan,
                Frame = frame,
                Attempt = tried,
                Inspected = Inspected,
                OffsetMetres = BuildingSiteSearch.Distance(tried)
            };
            if (plan.Outcome == ArchOutcome.Ready)
            {
                Result = choice;
                Done = true;
                return true;
            }
            if (plan.Best != null && plan.Best.Usable && fallback == null) fallback = choice;
            // An unusable result counts its dominant failure, or InvalidSpec when the planner
            // named none.
            if (plan.Best == null || !plan.Best.Usable)
                Count(plan.DominantFailure != ArchFailure.None ? plan.DominantFailure : ArchFailure.InvalidSpec);
            // These outcomes end the search with this site instead of trying further candidates.
            if (plan.Outcome == ArchOutcome.NeedMaterials || plan.Outcome == ArchOutcome.NeedStation || plan.Outcome == ArchOutcome.NoPieces)
            {
                Result = choice;
                Done = true;
                return true;
            }
            return false;
        }

        void Count(ArchFailure failure)
        {
            int count;
            Failures[failure] = (Failures.TryGetValue(failure, out count) ? count : 0) + 1;
        }

        void Finish()
        {
            Done = true;
            if (Result != null) return;
            if (fallback != null)
            {
                Result = fallback;
                return;
            }
            // With no failures counted, worst is the default pair, and its key decides the outcome
            // below.
            KeyValuePair<ArchFailure, int> worst = Failures.OrderByDescending(f => f.Value).FirstOrDefault();
            // A failure of None or InvalidSpec reads as no stable design. Any other counted
            // failure reads as no site found.
            var plan = new ArchPlan
            {
                Outcome = worst.Key == ArchFailure.None || worst.Key == ArchFailure.InvalidSpec ? ArchOutcome.NoStableDesign : ArchOutcome.NoSite,
                DominantFailure = worst.Key,
                Detail = Refusals.Count > 0 ? string.Join("; ", Refusals) : ""
            };
            // A failed result sits at the anchor with height 0 and Attempt -1.
            Result = new ArchSiteChoice
            {
                Plan = plan,
                Frame = new ArchSiteFrame(anchorX, 0f, anchorZ, yaw),
                Attempt = -1,
                Inspected = Inspected
            };
        }

        /// <summary>The failures seen, most frequent first, followed by the site refusals.</summary>
        public string Describe(Func<string, string> t)
        {
            // Each entry is the translated failure key followed by its count, written with the
            // invariant culture. For example, three of one failure render as its text then " 3".
            List<string> parts = Failures.OrderByDescending(f => f.Value)
                .Select(f => t(ArchTexts.FailKey(f.Key)) + " " + f.Value.ToString(CultureInfo.InvariantCulture))
                .ToList();
            parts.AddRange(Refusals);
            return string.Join(", ", parts);
        }
    }
}
