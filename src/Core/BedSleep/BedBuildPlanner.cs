/*
 * Decides whether a companion should build his own bed and where, then turns the chosen site into
 * a one-piece blueprint. Plan runs a fixed ladder of checks on a BedBuildRequest (enabled, no bed
 * already, a sane recipe, Right, hammer, materials, workbench, a usable site) and stops at the
 * first that fails, so the outcome names the earliest blocker. Blueprint is called separately with
 * the site Plan returned.
 */
namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class BedBuildRequest {
    public bool Enabled;
    public bool HasOwnBed;
    public bool FreeBedNearby;
    public bool Right;
    public bool HammerReady;
    public bool WorkbenchNear;
    public IReadOnlyList<ArchCost> Costs;
    public IReadOnlyDictionary<string, int> Held = new Dictionary<string, int>();
    public IReadOnlyList<BedBuildSite> Sites = new List<BedBuildSite>();
    public float MaximumHomeMetres = 25f;
}

public sealed class BedBuildResult {
    public BedBuildOutcome Outcome;
    public BedBuildSite Site;
    public bool HasSite;
    public List<ArchCost> Missing = new List<ArchCost>();
    public string Detail = "";
}

public static class BedBuildPlanner {
    public const float StockMinimumCover = 0.80f;
    public const float CoverMargin = 0.05f;
    public const float DefaultHomeMetres = 25f;
    public const int MaximumCostLines = 6;

    public static bool Wanted(bool buildOwnBed, bool claimFreeBed) { return buildOwnBed && claimFreeBed; }

    /// <summary>
    /// A site qualifies only if it is roofed, clear and flat, its cover reaches 0.85 (0.80 plus the
    /// 0.05 margin), all coordinates are finite and its distance to home lies between 0 and
    /// maximumHome inclusive.
    /// </summary>
    public static bool SiteUsable(in BedBuildSite s, float maximumHome)
        => s.UnderRoof && s.Clear && s.Flat && BedSleepRules.Finite(s.Cover) && s.Cover >= StockMinimumCover + CoverMargin
           && BedSleepRules.Finite(s.X) && BedSleepRules.Finite(s.Y) && BedSleepRules.Finite(s.Z) && BedSleepRules.Finite(s.DistanceToHome)
           && s.DistanceToHome >= 0f && s.DistanceToHome <= maximumHome;

    public static BedBuildResult Plan(BedBuildRequest request) {
        if (request == null) throw new ArgumentNullException(nameof(request));
        var result = new BedBuildResult();
        if (!request.Enabled) { result.Outcome = BedBuildOutcome.Disabled; return result; }
        if (request.HasOwnBed || request.FreeBedNearby) { result.Outcome = BedBuildOutcome.NotNeeded; return result; }
        var costs = request.Costs;
        // The recipe must have one to MaximumCostLines lines, each with a named item and an amount
        // from 1 to 1000; anything else ends as Unsupported before Right, hammer or materials are
        // looked at.
        if (costs == null || costs.Count == 0 || costs.Count > MaximumCostLines
            || costs.Any(c => string.IsNullOrEmpty(c.Item) || c.Amount <= 0 || c.Amount > 1000)) {
            result.Outcome = BedBuildOutcome.Unsupported;
            result.Detail = "the live bed recipe is unavailable or unusual";
            return result;
        }
        if (!request.Right) { result.Outcome = BedBuildOutcome.NeedRight; return result; }
        if (!request.HammerReady) { result.Outcome = BedBuildOutcome.NeedHammer; return result; }
        foreach (var cost in costs) {
            // An item absent from Held counts as zero, and Missing records the shortfall rather
            // than the full amount: 8 needed with 5 held adds a line for 3.
            request.Held.TryGetValue(cost.Item, out var held);
            if (held < cost.Amount) result.Missing.Add(new ArchCost(cost.Item, cost.Amount - held));
        }
        if (result.Missing.Count > 0) { result.Outcome = BedBuildOutcome.NeedMaterials; return result; }
        if (!request.WorkbenchNear) { result.Outcome = BedBuildOutcome.NeedWorkbench; return result; }
        // A non-finite or non-positive limit falls back to 25 m; a larger one is capped at 60 m,
        // so 100 becomes 60.
        var maximum = BedSleepRules.Finite(request.MaximumHomeMetres) && request.MaximumHomeMetres > 0f
            ? Math.Min(request.MaximumHomeMetres, 60f) : DefaultHomeMetres;
        BedBuildSite best = default;
        var found = false;
        foreach (var site in request.Sites) {
            if (!SiteUsable(in site, maximum)) continue;
            if (!found || Better(site, best)) { best = site; found = true; }
        }
        if (!found) { result.Outcome = BedBuildOutcome.NoRoofedSite; return result; }
        result.Outcome = BedBuildOutcome.Ready;
        result.Site = best;
        result.HasSite = true;
        return result;
    }

    /// <summary>
    /// Orders sites by distance to home when they differ by more than 0.25 m, then by higher cover
    /// when it differs by more than 0.01, then by smaller X and smaller Z, so the same site list
    /// always yields the same pick. Example: 10.1 m at cover 0.90 against 10.2 m at 0.95 is decided
    /// by cover.
    /// </summary>
    static bool Better(in BedBuildSite a, in BedBuildSite b) {
        if (Math.Abs(a.DistanceToHome - b.DistanceToHome) > 0.25f) return a.DistanceToHome < b.DistanceToHome;
        if (Math.Abs(a.Cover - b.Cover) > 0.01f) return a.Cover > b.Cover;
        if (a.X != b.X) return a.X < b.X;
        return a.Z < b.Z;
    }

    public static ArchBlueprint Blueprint(ArchPieceSpec bed, in BedBuildSite site, string catalogFingerprint, out ArchSiteFrame frame) {
        if (bed == null) throw new ArgumentNullException(nameof(bed));
        if (bed.Role != ArchRole.Bed || !bed.Valid) throw new ArgumentException("not a bed piece");
        // The id encodes the site's X and Z in tenths of a metre as hex: X 12.34 rounds to 123,
        // written 7b.
        var blueprint = new ArchBlueprint {
            Id = "bed-" + ((int)Math.Round(site.X * 10f)).ToString("x") + "-" + ((int)Math.Round(site.Z * 10f)).ToString("x"),
            Spec = new ArchSpec { Kind = ArchKind.Shelter, Shape = ArchShape.Rect, Axis = 1, Cross = 1, Levels = 1, Roof = ArchRoofMode.None, WithInterior = false, WithExterior = false },
            Footprint = new[,] { { true } }, CellsX = 1, CellsZ = 1, CatalogFingerprint = catalogFingerprint ?? ""
        };
        var x = blueprint.CenterXQ; var z = blueprint.CenterZQ;
        // Folds any quarter-turn count into 0..3, so -1 becomes 3 and 5 becomes 1.
        var yaw = ((site.YawQuarter % 4) + 4) % 4;
        blueprint.Pieces.Add(new ArchPiece {
            Index = 0, Prefab = bed.Prefab, Role = ArchRole.Bed, Family = ArchFamily.Furniture, Stage = ArchStage.Interior,
            Level = 0, X = x, Y = 0, Z = z, Yaw = yaw, Box = ArchGrid.BoxOf(bed, x, 0, z, yaw), Spec = bed, Grounded = true
        });
        frame = new ArchSiteFrame(site.X, site.Y, site.Z, 0f);
        return blueprint;
    }
}
