/*
 * Plans a single fire pit near an anchor point. Plan checks the request, finds and confirms the
 * fire pit piece, totals its cost, then refuses in turn for build right, hammer, materials and
 * open-sky rain before asking CampSiteRules.Choose for a site. Each refusal returns early with an
 * Outcome and a Detail line. A chosen site gets its height from the ground and becomes a single
 * build phase through CampPlanner.Single. VerdictOf maps the result onto a RecoveryBuildVerdict.
 */
using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class CampfirePlanner
{
    public const float KeepFromNpc = 2f;
    public const float FootprintRadius = 1.6f;
    public const float TreeClearance = 2.5f;
    public const float MaximumSearchRadius = 12f;

    public static CampfirePlan Plan(CampfireRequest request)
    {
        var plan = new CampfirePlan();
        if (request == null || request.Catalog == null || request.Ground == null
            || !Finite(request.AnchorX) || !Finite(request.AnchorZ))
        {
            plan.Outcome = CampOutcome.Unsupported;
            plan.Detail = "incomplete request";
            return plan;
        }

        var catalog = request.Catalog;
        ArchPieceSpec firePiece;
        if (!catalog.TryFind(ArchRole.FirePit, ArchFamily.Furniture, 0, out firePiece))
        {
            plan.Outcome = CampOutcome.NoPieces;
            plan.Detail = "the table has no fire pit";
            return plan;
        }

        if (request.KnownPieces != null && !request.KnownPieces.Contains(firePiece.Prefab))
        {
            plan.Outcome = CampOutcome.NoPieces;
            plan.Detail = "the piece " + firePiece.Prefab + " is not known";
            return plan;
        }

        // Repeated cost lines add up, so two lines of Wood 2 give Wood 4. Cost is filled before
        // the right and hammer checks, so even a NeedRight or NeedHammer plan carries it.
        foreach (var cost in firePiece.Costs)
        {
            int c; plan.Cost[cost.Item] = (plan.Cost.TryGetValue(cost.Item, out c) ? c : 0) + cost.Amount;
        }
        if (!request.BuildRight) { plan.Outcome = CampOutcome.NeedRight; plan.Detail = "the right to build is not granted"; return plan; }
        if (!request.HammerReady) { plan.Outcome = CampOutcome.NeedHammer; plan.Detail = "no hammer"; return plan; }
        // Ordinal order keeps Missing and Detail stable from run to run; an item absent from
        // Materials counts as 0 held.
        foreach (var pair in plan.Cost.OrderBy(c => c.Key, StringComparer.Ordinal))
        {
            int have; request.Materials.TryGetValue(pair.Key, out have);
            if (have < pair.Value) plan.Missing.Add(new ArchMissing { Item = pair.Key, Need = pair.Value, Have = Math.Max(0, have) });
        }
        if (plan.Missing.Count > 0)
        {
            plan.Outcome = CampOutcome.NeedMaterials;
            // Reads like "short of Wood 3/5".
            plan.Detail = "short of " + string.Join(", ", plan.Missing.Select(m => m.Item + " " + m.Have + "/" + m.Need));
            return plan;
        }

        // Rain is checked after materials, so a shortage is reported first.
        if (request.RainOnOpenSky)
        {
            plan.Outcome = CampOutcome.Unsupported;
            plan.RainRefused = true;
            plan.Detail = "rain on an open sky puts a fire pit out";
            return plan;
        }

        // The search radius is clamped to 0 to 12 m: 20 becomes 12 and a negative value becomes 0.
        var ask = new CampSiteRequest
        {
            AnchorX = request.AnchorX, AnchorZ = request.AnchorZ,
            SearchRadius = Math.Max(0f, Math.Min(request.SearchRadius, MaximumSearchRadius)),
            Ground = request.Ground, Dangers = request.Dangers,
            FootprintRadius = FootprintRadius, TreeClearance = TreeClearance, CampSpacing = 0f,
        };
        // A 2 m disc around the anchor keeps the fire off the companion's own spot, along with
        // every non-null keep-out disc.
        ask.Avoid.Add(new CampDanger(request.AnchorX, request.AnchorZ, KeepFromNpc));
        if (request.KeepOut != null) foreach (var danger in request.KeepOut) if (danger != null) ask.Avoid.Add(danger);
        var chosen = CampSiteRules.Choose(ask);
        plan.CandidatesTried = chosen.Tried;
        if (chosen.Site == null)
        {
            // A search that failed only because of danger is reported as Dangerous, any other
            // failure as NoSite.
            plan.Outcome = chosen.Worst == CampSiteVerdict.Dangerous ? CampOutcome.Dangerous : CampOutcome.NoSite;
            plan.Detail = "no site: " + chosen.Reason;
            return plan;
        }

        var site = chosen.Site;
        float h; if (!request.Ground.TryHeight(site.X, site.Z, out h)) { plan.Outcome = CampOutcome.NoSite; plan.Detail = "no ground under the fire"; return plan; }
        // The site's height comes from the ground, and the same height goes to CampPlanner.Single
        // twice.
        site.Y = h;
        plan.Site = site;
        plan.Phase = CampPlanner.Single(CampPhaseKind.Fire, firePiece, site.X, h, site.Z, site.YawDegrees, h, catalog);
        plan.Outcome = CampOutcome.Ready;
        plan.Detail = "fire pit " + firePiece.Prefab + " at " + site.Describe();
        return plan;
    }

    public static RecoveryBuildVerdict VerdictOf(CampfirePlan plan)
    {
        if (plan == null) return RecoveryBuildVerdict.Unsupported;
        // Checked before the switch because a rain refusal carries the Unsupported outcome.
        if (plan.RainRefused) return RecoveryBuildVerdict.Weather;
        switch (plan.Outcome)
        {
            case CampOutcome.Ready: return RecoveryBuildVerdict.Ready;
            case CampOutcome.NeedRight: return RecoveryBuildVerdict.NoRight;
            case CampOutcome.NeedHammer: return RecoveryBuildVerdict.NoHammer;
            case CampOutcome.NeedMaterials: return RecoveryBuildVerdict.NoMaterials;
            case CampOutcome.NoSite: return RecoveryBuildVerdict.NoSite;
            case CampOutcome.NoPieces: return RecoveryBuildVerdict.NoPieces;
            case CampOutcome.Dangerous: return RecoveryBuildVerdict.Dangerous;
            default: return RecoveryBuildVerdict.Unsupported;
        }
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
