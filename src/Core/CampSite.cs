/*
 * Picks a camp location around an anchor by testing candidate places on up to eight rings, nearest
 * first, and keeping the lowest-scoring place that passes. Choose walks the rings and hands each
 * place to Judge. It tallies every verdict in CampSiteChoice.Rejections and keeps the best score.
 * Judge tests the request's danger, camp and avoid lists, then queries the ground at the centre
 * and at sixteen footprint points. When nothing passes, the tallies pick the reported verdict;
 * otherwise the winner is given a yaw.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
/// <summary>
/// Inputs for one search, with distances in horizontal metres on X/Z. Dangers and Avoid both
/// exclude circles but give different verdicts, and only Dangers affect the score. Camps exclude a
/// CampSpacing circle around each record that is not Gone.
/// </summary>
public sealed class CampSiteRequest
{
    public float AnchorX, AnchorZ;
    public float SearchRadius = 25f;
    public ICampGround Ground = new CampFlatGround(0f, null, null, null, null);
    public System.Collections.Generic.List<CampDanger> Dangers = new System.Collections.Generic.List<CampDanger>();
    public float FootprintRadius = 4.5f;
    public float MaximumReliefMetres = 1.2f;
    public System.Collections.Generic.List<CampRecord> Camps = new System.Collections.Generic.List<CampRecord>();
    public float CampSpacing = 12f;
    /// <summary>
    /// NaN means no preference, and Choose then faces the entry toward the anchor. Any other value
    /// is copied to the site unchanged, without wrapping.
    /// </summary>
    public float PreferredYawDegrees = float.NaN;
    public System.Collections.Generic.List<CampDanger> Avoid = new System.Collections.Generic.List<CampDanger>();
    public float TreeClearance = 5f;
}

/// <summary>
/// Site stays null and Worst is set only when no place passed; Reason is "ok" on success.
/// </summary>
public sealed class CampSiteChoice
{
    public CampSite Site;
    public CampSiteVerdict Worst;
    public int Tried;
    /// <summary>
    /// Ten slots, so every verdict cast to byte must be below 10 for the increment in Choose.
    /// </summary>
    public readonly int[] Rejections = new int[10];  // indexed by verdict
    public string Reason = "";
}

// The placement heuristic, as a pure function.
public static class CampSiteRules
{
    public const int Rings = 8;
    public const int Angles = 12;

    /// <summary>
    /// With the default SearchRadius of 25, all eight rings are in range, giving at most 1 + 7 × 12
    /// = 85 places.
    /// </summary>
    public static readonly float[] RingMetres = new[] { 0f, 3f, 6f, 9f, 12f, 16f, 20f, 25f };

    /// <summary>
    /// Score is distance + 8 × relief − 0.1 × min(40, danger clearance), and lower wins. For
    /// example, 6 m out with 0.5 m relief and 10 m clearance scores 6 + 4 − 1 = 9.
    /// </summary>
    public static CampSiteChoice Choose(CampSiteRequest request)
    {
        var choice = new CampSiteChoice();
        if (request == null || request.Ground == null) { choice.Reason = "no ground"; return choice; }

        CampSite best = null;
        int bestRing = int.MaxValue, bestStep = int.MaxValue;

        for (int ring = 0; ring < Rings; ring++)
        {
            float metres = RingMetres[ring];
            // The clearance bonus is at most 4, so no place on a ring scores below its radius
            // minus 4. Once that bound exceeds the best score, later rings cannot win. With a best
            // of 2.5, the 6 m ring (bound 2) is tried and the 9 m ring (bound 5) stops the search.
            if (metres > request.SearchRadius + 0.01f || best != null && metres - 4f > best.Score + 1e-4f) break;

            // Ring 0 has one place.
            int steps = ring == 0 ? 1 : Angles;
            for (int step = 0; step < steps; step++)
            {
                // Steps are 30 degrees apart. Sine drives X and cosine drives Z, so step 0 lies on
                // +Z from the anchor.
                double angle = step * 2 * System.Math.PI / Angles;
                float x = request.AnchorX + (float)(System.Math.Sin(angle) * metres);
                float z = request.AnchorZ + (float)(System.Math.Cos(angle) * metres);

                choice.Tried++;
                CampSite site;
                var verdict = Judge(request, x, z, out site);
                choice.Rejections[(byte)verdict]++;
                if (verdict != CampSiteVerdict.Accepted) continue;

                site.DistanceToAnchor = metres;
                site.Score = metres * 1.0f                              // stay near where the player asked
                           + site.ReliefMetres * 8f                    // prefer genuinely flat ground
                           - System.Math.Min(40f, float.IsInfinity(site.NearestDanger) ? 40f : site.NearestDanger) * 0.1f;

                // Strictly better only: an earlier place keeps ties.
                if (best == null || site.Score < best.Score - 0.0001f
                    || (System.Math.Abs(site.Score - best.Score) <= 0.0001f && (ring < bestRing || (ring == bestRing && step < bestStep))))
                {
                    best = site; bestRing = ring; bestStep = step;
                }
            }
        }

        if (best == null)
        {
            // Slot 0 is never chosen. A later slot must have strictly more rejections to replace
            // the current one, so ties go to the lower verdict value.
            int dominant = 1;
            for (int i = 2; i < choice.Rejections.Length; i++)
                if (choice.Rejections[i] > choice.Rejections[dominant]) dominant = i;
            byte tooClose = (byte)CampSiteVerdict.TooClose;
            // TooClose wins once it covers at least a third of the places tried, even if another
            // verdict is more frequent. With 85 tried, 29 TooClose (29 × 3 = 87 ≥ 85) beats 50
            // Steep.
            choice.Worst = choice.Rejections[tooClose] * 3 >= choice.Tried && choice.Rejections[tooClose] > 0
                ? CampSiteVerdict.TooClose : (CampSiteVerdict)dominant;
            choice.Reason = choice.Worst + " (" + choice.Tried + " places tried)";
            return choice;
        }

        // An entry faces the anchor when the host gives no preference: four ways,
        // the same every time.
        double toward = System.Math.Atan2(request.AnchorX - best.X, request.AnchorZ - best.Z) * 180d / System.Math.PI;
        // Heading from site to anchor, rounded to a multiple of 90 and wrapped into 0–270. A site
        // 3 m out at 30 degrees faces 210; 210/90 rounds to 2, giving 180, and −90 becomes 270.
        // Math.Round sends exact halves to the even multiple, so 45 gives 0.
        best.YawDegrees = float.IsNaN(request.PreferredYawDegrees)
            ? (float)((System.Math.Round(toward / 90d) * 90d % 360d + 360d) % 360d)
            : request.PreferredYawDegrees;
        choice.Site = best;
        choice.Reason = "ok";
        return choice;
    }

    /// <summary>
    /// Returns the verdict of the first failing test, so the order of checks decides which bucket a
    /// rejection is counted under. site is set only for Accepted.
    /// </summary>
    public static CampSiteVerdict Judge(CampSiteRequest request, float x, float z, out CampSite site)
    {
        site = null;

        foreach (var danger in request.Dangers)
            if (Distance(x, z, danger.X, danger.Z) < danger.Radius) return CampSiteVerdict.Dangerous;

        foreach (var record in request.Camps)
            if (record.Condition != Places.ObservedPlaceCondition.Gone
                && Distance(x, z, record.X, record.Z) < request.CampSpacing) return CampSiteVerdict.TooClose;

        foreach (var avoid in request.Avoid)
            if (Distance(x, z, avoid.X, avoid.Z) < avoid.Radius) return CampSiteVerdict.Avoided;

        float height;
        if (!request.Ground.TryHeight(x, z, out height)) return CampSiteVerdict.NoGround;

        string reason;
        if (!request.Ground.Buildable(x, z, out reason)) return CampSiteVerdict.NotBuildable;
        if (request.Ground.IsWater(x, z)) return CampSiteVerdict.Water;
        if (request.Ground.IsBlocked(x, z)) return CampSiteVerdict.Blocked;
        // Skipped when TreeClearance is not positive or the ground does not implement
        // ICampTreeGround.
        if (request.TreeClearance > 0f
            && request.Ground is ICampTreeGround trees && trees.TreeNear(x, z, request.TreeClearance))
            return CampSiteVerdict.UnderTree;

        // Every footprint vertex answerable, buildable and dry, and the spread of
        // heights within the allowed relief. Inner ring at 0.55x first.
        float minimum = height, maximum = height;
        // Sixteen points at 45 degree steps; the inner ring is 2.475 m for the default 4.5 m
        // radius. Blocked is tested only on the inner ring. The centre height seeds the range, so
        // relief covers seventeen heights.
        for (int ring = 1; ring <= 2; ring++)
        {
        float ringRadius = ring == 1 ? request.FootprintRadius * 0.55f : request.FootprintRadius;
        for (int i = 0; i < 8; i++)
        {
            double angle = i * System.Math.PI / 4f;
            float fx = x + (float)(System.Math.Sin(angle) * ringRadius);
            float fz = z + (float)(System.Math.Cos(angle) * ringRadius);
            float h;
            if (!request.Ground.TryHeight(fx, fz, out h)) return CampSiteVerdict.NoGround;
            if (request.Ground.IsWater(fx, fz)) return CampSiteVerdict.Water;
            if (ring == 1 && request.Ground.IsBlocked(fx, fz)) return CampSiteVerdict.Blocked;
            if (!request.Ground.Buildable(fx, fz, out reason)) return CampSiteVerdict.NotBuildable;
            if (h < minimum) minimum = h;
            if (h > maximum) maximum = h;
        }
        }
        // A spread equal to the limit passes: with the default of 1.2, a 1.2 m spread is accepted
        // and 1.21 m is Steep.
        if (maximum - minimum > request.MaximumReliefMetres) return CampSiteVerdict.Steep;

        // Clearance is never negative here because closer places were rejected above. With no
        // dangers it stays infinite, and Choose caps it at 40.
        float score = float.PositiveInfinity;
        foreach (var danger in request.Dangers)
            score = System.Math.Min(score, Distance(x, z, danger.X, danger.Z) - danger.Radius);

        site = new CampSite
        {
            X = x, Y = height, Z = z,
            ReliefMetres = maximum - minimum,
            NearestDanger = score
        };
        return CampSiteVerdict.Accepted;
    }

    /// <summary>
    /// Horizontal distance only; height is ignored.
    /// </summary>
    private static float Distance(float ax, float az, float bx, float bz)
    {
        float dx = ax - bx, dz = az - bz;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }
}
}
