/*
 * Builds a camp plan for a companion around a workbench: a bench already given, a remembered camp,
 * or a new site chosen by CampSiteRules. Plan first looks up each wanted piece in the catalog. For
 * each side of the bench it walks the candidate layouts from Layouts and asks FieldShelterPlanner
 * for a roof over the bench and, where needed, separate roofs over a fire or a forge. It keeps the
 * lowest tier, then the cheapest total. The winner becomes an ordered list of phases, always led
 * by the bench, which AddCompanionPhase uses as its frame. Standing pieces then cut each phase's
 * cost, and the summed bill is checked against known pieces, the build right, the hammer,
 * materials and what the pack can carry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Plans a camp around a workbench: the site, the roof over the bench, the pieces that
    // go with it, what already stands and what the rest costs.
    public static class CampPlanner
    {
        /// <summary>
        /// Distances along the bench's local X, times the side sign, at which Layouts tries a
        /// roofed fire. Each value gives one layout per tier and per Z side, so two values give
        /// eight roofed layouts per side.
        /// </summary>
        internal static readonly float[] RoofedFireX = new float[] { 7f, 7.5f };

        /// <summary>
        /// Every path returns a plan whose Outcome names the check that stopped it and whose Detail
        /// gives a readable reason. TemplateOf can still throw when a piece has no template.
        /// </summary>
        public static CampPlan Plan(CampRequest request)
        {
            var plan = new CampPlan();
            // A missing collaborator or a NaN or infinite anchor ends planning at once, with only
            // Outcome and Detail set and Options still unset.
            if (request == null || request.Catalog == null || request.Validator == null || request.Ground == null || request.Options == null ||
                !Finite(request.AnchorX) || !Finite(request.AnchorZ))
            {
                plan.Outcome = CampOutcome.Unsupported;
                plan.Detail = "incomplete request";
                return plan;
            }
            // The plan keeps the result of Clone, while the rest of this method reads
            // request.Options directly.
            plan.Options = request.Options.Clone();
            IArchPieceCatalog catalog = request.Catalog;
            CampParts wanted = request.Options.Wanted;
            // Without a workbench nothing can be planned, so its absence ends planning before any
            // other piece is looked up.
            if (!catalog.TryFind(ArchRole.Workbench, ArchFamily.Furniture, 0, out ArchPieceSpec bench))
            {
                plan.Outcome = CampOutcome.NoPieces;
                plan.Detail = "the table has no workbench";
                return plan;
            }
            // A standing forge or smelter counts only when the options ask for it. A standing
            // forge means no forge piece is looked up and no forge roof is planned.
            bool forgeStands = request.Options.Forge && CampStations.HasForge(request.StandingStations);
            bool smelterStands = request.Options.Smelter && CampStations.HasSmelter(request.StandingStations);

            ArchPieceSpec fire = null, chest = null, bed = null, torch = null, forge = null;
            // Names a wanted piece the catalog lacks. Each failed lookup overwrites it, so with
            // both the chest and the forge missing the detail names only the forge.
            string absent = "";
            if (request.Options.Fire)
            {
                if (catalog.TryFind(ArchRole.FirePit, ArchFamily.Furniture, 0, out ArchPieceSpec found)) fire = found;
                else absent = "fire pit";
            }
            if (request.Options.Chest)
            {
                if (catalog.TryFind(ArchRole.Chest, ArchFamily.Furniture, 0, out ArchPieceSpec found)) chest = found;
                else absent = "chest";
            }
            if (request.Options.Bed)
            {
                if (catalog.TryFind(ArchRole.Bed, ArchFamily.Furniture, 0, out ArchPieceSpec found)) bed = found;
                else absent = "bed";
            }
            if (request.Options.Torch)
            {
                if (catalog.TryFind(ArchRole.Torch, ArchFamily.Furniture, 0, out ArchPieceSpec found)) torch = found;
                else absent = "torch";
            }
            if (request.Options.Forge && !forgeStands)
            {
                if (catalog.TryFind(ArchRole.Forge, ArchFamily.Furniture, 0, out ArchPieceSpec found)) forge = found;
                else absent = "forge";
            }
            if (absent.Length > 0)
            {
                plan.Outcome = CampOutcome.NoPieces;
                plan.Detail = "the table has no " + absent;
                return plan;
            }
            // Fire can be null here only when Fire is off in the options, because a wanted fire
            // the catalog lacks has already returned NoPieces.
            if (request.Options.Bed && fire == null)
            {
                plan.Outcome = CampOutcome.Unsupported;
                plan.Detail = "a bed needs a fire near it";
                return plan;
            }

            // Roofed-fire layouts are tried only when the options ask for a fire roof and both a
            // fire and a bed were found; otherwise Layouts yields only tier-2 layouts.
            bool roofedFire = request.Options.FireRoof && fire != null && bed != null;
            // A remembered camp is searched for only when no bench is given in the request.
            CampRecord reused = request.AllowReuse && !request.HaveBench
                ? CampMemory.FindReusable(request.Camps, request.AnchorX, request.AnchorZ, request.ReuseRadius, wanted)
                : null;
            plan.Reused = reused;
            // The old camp is returned as it is, with no site and no phases, only when it has
            // every wanted part and the request reports nothing standing.
            if (reused != null && reused.Complete(wanted) && request.Standing.Count == 0)
            {
                plan.Outcome = CampOutcome.Reuse;
                plan.Detail = "camp " + reused.PlaceId + " stands";
                plan.Standing = reused.Parts;
                return plan;
            }

            CampSite site;
            if (request.HaveBench)
            {
                site = new CampSite
                {
                    X = request.BenchX, Y = request.BenchY, Z = request.BenchZ,
                    YawDegrees = request.BenchYawDegrees, Existing = true,
                };
            }
            else if (reused != null)
            {
                // face the old camp toward the companion, snapped to a quarter turn
                double toward = Math.Atan2(request.AnchorX - reused.X, request.AnchorZ - reused.Z) * 180.0 / Math.PI;
                // Atan2 takes the east offset first, so an anchor 3 m east of the old camp gives
                // 90 degrees. Math.Round rounds halves to even, so -135 becomes -2 quarter turns,
                // which is -180 degrees, and the modulo pair maps that to 180.
                site = new CampSite
                {
                    X = reused.X, Y = reused.Y, Z = reused.Z,
                    YawDegrees = (float)((Math.Round(toward / 90.0) * 90.0 % 360.0 + 360.0) % 360.0),
                    Existing = true,
                };
            }
            else
            {
                // A new site needs a clear radius of 9 m instead of 4.5 m when a forge roof or a
                // roofed fire will stand beside the hut.
                CampSiteChoice choice = CampSiteRules.Choose(new CampSiteRequest
                {
                    AnchorX = request.AnchorX, AnchorZ = request.AnchorZ, SearchRadius = request.SearchRadius,
                    Ground = request.Ground, Dangers = request.Dangers, Camps = request.Camps, Avoid = request.AvoidSites,
                    FootprintRadius = forge != null || roofedFire ? 9f : 4.5f,
                });
                plan.CandidatesTried = choice.Tried;
                if (choice.Site == null)
                {
                    // Dangerous is reported only when the worst rejected candidate was dangerous;
                    // any other failure becomes NoSite.
                    plan.Outcome = choice.Worst == CampSiteVerdict.Dangerous ? CampOutcome.Dangerous : CampOutcome.NoSite;
                    plan.Detail = "no site: " + choice.Reason;
                    return plan;
                }
                site = choice.Site;
            }
            plan.Site = site;
            // A given or reused bench must also have ground under it. It keeps its own Y, and only
            // a newly chosen site takes the ground height.
            if (!request.Ground.TryHeight(site.X, site.Z, out float groundY))
            {
                plan.Outcome = CampOutcome.NoSite;
                plan.Detail = "no ground under the camp";
                return plan;
            }
            if (!site.Existing) site.Y = groundY;

            StructurePieceTemplate benchTemplate = TemplateOf(catalog, bench);
            FieldShelterPlan bestShelter = null, bestForgeRoof = null, bestFireRoof = null;
            List<FieldShelterCompanion> bestCompanions = null;
            CampLayout bestLayout = null;
            // Best design across both sides: a lower tier wins outright, and within one tier the
            // lower total cost wins.
            int bestCost = int.MaxValue;
            int bestTier = int.MaxValue;
            // Counts every shelter planning call, fire and forge roof attempts included, and is
            // used only in the failure detail.
            int tried = 0;
            float bestForgeX = 0f;
            string forgeWhy = "";
            string fireRoofWhy = "";

            // The side sign mirrors each layout along the bench's local X, putting the fire and
            // bed on one side and the chest and forge on the other. Both sides are planned in full
            // and then compared.
            foreach (int side in new[] { 1, -1 })
            {
                FieldShelterPlan chosen = null, chosenFireRoof = null, fallback = null, fallbackFireRoof = null;
                CampLayout chosenLayout = null, fallbackLayout = null;
                // Once a layout of some tier succeeds, layouts of any higher tier are cut off, so
                // the search for a walled design stays within the first tier that works. For
                // example, if the first tier-0 layout passes without walls, the other tier-0
                // layouts are still tried, but the first tier-1 layout ends the loop.
                int tierLimit = int.MaxValue;
                foreach (CampLayout layout in Layouts(request.Options, side, catalog, fire, chest, bed, torch, roofedFire))
                {
                    if (layout.Tier > tierLimit) break;
                    List<FieldShelterCompanion> companions = layout.Companions;
                    tried++;
                    FieldShelterRequest shelterRequest = ShelterRequest(request, site, benchTemplate, bench, catalog, companions);
                    if (layout.RoofedFire) shelterRequest.WideFootprints = true;
                    // Only tier-0 roofed layouts carry a rest point, and it is handed to the
                    // shelter planner along with the companions.
                    if (layout.Rest != null) shelterRequest.RestPoints.Add(layout.Rest);
                    FieldShelterPlan attempt = FieldShelterPlanner.Plan(shelterRequest);
                    // This ends the whole plan rather than moving on to the next layout or side.
                    if (attempt.Outcome == FieldShelterOutcome.NotNeeded)
                    {
                        plan.Outcome = CampOutcome.Unsupported;
                        plan.Detail = "the workbench needs no roof here";
                        return plan;
                    }
                    if (attempt.Outcome != FieldShelterOutcome.Ready)
                    {
                        // Only the latest failure reason is kept; it ends up in the NoStableDesign
                        // detail if no side succeeds.
                        plan.Detail = Why(attempt);
                        continue;
                    }
                    FieldShelterPlan fireRoof = null;
                    // A roofed-fire layout counts only if the fire's own roof can also be planned
                    // beside the hut; otherwise the layout is skipped as if the hut had failed.
                    if (layout.RoofedFire)
                    {
                        tried++;
                        fireRoof = PlanFireRoof(request, site, layout, attempt, bench, fire, catalog, out string fireWhy);
                        if (fireRoof == null)
                        {
                            fireRoofWhy = fireWhy;
                            continue;
                        }
                    }
                    tierLimit = layout.Tier;
                    // A design with any wall or half wall is taken at once. Wall-less designs are
                    // held as a fallback, and only the first one found is kept.
                    if (attempt.WallCount + attempt.HalfWallCount > 0)
                    {
                        chosen = attempt;
                        chosenLayout = layout;
                        chosenFireRoof = fireRoof;
                        break;
                    }
                    if (fallback == null)
                    {
                        fallback = attempt;
                        fallbackLayout = layout;
                        fallbackFireRoof = fireRoof;
                    }
                }
                if (chosen == null && fallback != null)
                {
                    chosen = fallback;
                    chosenLayout = fallbackLayout;
                    chosenFireRoof = fallbackFireRoof;
                }
                // A side with no passing layout drops out of the comparison.
                if (chosen == null || chosenLayout == null) continue;

                List<FieldShelterCompanion> chosenCompanions = chosenLayout.Companions;
                // Amounts are summed across all item kinds, so 10 Wood and 2 Stone count as 12.
                // This figure only ranks the sides; it is not the bill.
                int cost = chosen.CostTotal
                    + chosenCompanions.Sum(c => c.Template.Cost.Sum(x => x.Amount))
                    + (chosenFireRoof != null ? chosenFireRoof.CostTotal : 0);
                FieldShelterPlan forgeRoof = null;
                float forgeX = 0f;
                if (forge != null)
                {
                    // The forge roof request gets the chest where the chosen layout put it. With
                    // no chest companion the value falls back to -side * 3, the tier-2 chest
                    // offset.
                    float chestX = chosenCompanions.FirstOrDefault(c => c.Id == "chest")?.OffsetX ?? -side * 3f;
                    // The forge goes on the side opposite the fire, 7 m from the bench or, failing
                    // that, 8 m. The first distance that gets a roof wins.
                    foreach (float distance in new[] { 7f, 8f })
                    {
                        tried++;
                        forgeRoof = PlanForgeRoof(request, site, side, -side * distance, benchTemplate, bench, forge, chest, chestX, catalog, out string roofWhy);
                        if (forgeRoof != null)
                        {
                            forgeX = -side * distance;
                            break;
                        }
                        forgeWhy = roofWhy;
                    }
                    // Without a forge roof this side is dropped entirely, even though its bench
                    // design passed.
                    if (forgeRoof == null) continue;
                    cost += forgeRoof.CostTotal + forge.Costs.Sum(x => x.Amount);
                }
                // The comparison is strict, so when tier and cost are equal the +1 side, planned
                // first, is kept.
                if (chosenLayout.Tier < bestTier || (chosenLayout.Tier == bestTier && cost < bestCost))
                {
                    bestTier = chosenLayout.Tier;
                    bestCost = cost;
                    bestShelter = chosen;
                    bestCompanions = chosenCompanions;
                    bestLayout = chosenLayout;
                    bestFireRoof = chosenFireRoof;
                    bestForgeRoof = forgeRoof;
                    bestForgeX = forgeX;
                }
            }

            // The detail lists the attempt count, the last forge and fire-roof reasons, and the
            // last shelter failure held in plan.Detail.
            if (bestShelter == null || bestCompanions == null || bestLayout == null)
            {
                plan.Outcome = CampOutcome.NoStableDesign;
                plan.Detail = "no roof over the bench passes the support and cover checks (" + tried + " layouts tried; "
                    + (forgeWhy.Length > 0 ? "forge: " + forgeWhy + "; " : "")
                    + (fireRoofWhy.Length > 0 ? "fire roof: " + fireRoofWhy + "; " : "")
                    + plan.Detail + ")";
                return plan;
            }
            plan.Shelter = bestShelter;
            plan.ShelterShape = bestShelter.Shape;
            plan.FireShelter = bestFireRoof;
            plan.FireRoofed = bestFireRoof != null;
            // A wanted fire roof that no side could plan does not fail the camp. Tier-2 layouts
            // without one still pass, and the plan records why.
            if (roofedFire && bestFireRoof == null)
                plan.FireRoofWhy = fireRoofWhy.Length > 0 ? fireRoofWhy : "no layout with a roofed fire passes the checks";
            // The rest offset is in the bench frame and is turned into world axes the same way as
            // the companions. At yaw 90, cos is 0 and sin is 1, so an offset of (2, 1) lands 1 m
            // along +X and 2 m along -Z from the bench.
            if (bestLayout.Rest != null)
            {
                double yaw = site.YawDegrees * Math.PI / 180.0;
                double cos = Math.Cos(yaw);
                double sin = Math.Sin(yaw);
                plan.HaveRest = true;
                plan.RestX = site.X + (float)(bestLayout.Rest.OffsetX * cos + bestLayout.Rest.OffsetZ * sin);
                plan.RestZ = site.Z + (float)(-bestLayout.Rest.OffsetX * sin + bestLayout.Rest.OffsetZ * cos);
                // Falls back to the site height when the ground reports no height at the rest
                // point.
                plan.RestY = request.Ground.TryHeight(plan.RestX, plan.RestZ, out float restY) ? restY : site.Y;
            }
            // Records how the forge is roofed: "standing" when one already stands, "own" when a
            // forge roof was planned, and empty otherwise.
            plan.ForgeRoofing = forgeStands ? "standing" : bestForgeRoof != null ? "own" : "";

            List<CampPhase> phases = plan.Phases;
            // The bench phase must stay first, because AddCompanionPhase reads phases[0] as the
            // frame for every companion. Passing site.Y as both the height and the ground level
            // gives the bench level 0.
            phases.Add(Single(CampPhaseKind.Bench, bench, site.X, site.Y, site.Z, site.YawDegrees, site.Y, catalog));
            var shelterPhase = new CampPhase
            {
                Kind = CampPhaseKind.Shelter, Blueprint = bestShelter.Blueprint, Frame = bestShelter.Frame, Pieces = bestShelter.PieceCount,
                X = site.X, Y = site.Y, Z = site.Z, YawDegrees = bestShelter.Frame.YawDegrees,
            };
            // The shelter phase's cost starts as the shelter planner's bill, and CountStanding may
            // replace it later.
            foreach (var line in bestShelter.Cost) shelterPhase.Cost[line.Key] = line.Value;
            phases.Add(shelterPhase);
            // Phases are added in build order: bench, shelter, bed, fire roof, fire, chest, torch,
            // forge, forge roof, smelter. A part that is unwanted or has no companion in the
            // chosen layout adds no phase.
            AddCompanionPhase(phases, CampPhaseKind.Bed, bed, bestCompanions, "bed", request, catalog);
            if (bestFireRoof != null)
            {
                var fireRoofPhase = new CampPhase
                {
                    Kind = CampPhaseKind.FireRoof, Blueprint = bestFireRoof.Blueprint, Frame = bestFireRoof.Frame, Pieces = bestFireRoof.PieceCount,
                    X = bestFireRoof.Frame.OriginX, Y = bestFireRoof.Frame.OriginY, Z = bestFireRoof.Frame.OriginZ,
                    YawDegrees = bestFireRoof.Frame.YawDegrees,
                };
                foreach (var line in bestFireRoof.Cost) fireRoofPhase.Cost[line.Key] = line.Value;
                phases.Add(fireRoofPhase);
            }
            AddCompanionPhase(phases, CampPhaseKind.Fire, fire, bestCompanions, "fire", request, catalog);
            AddCompanionPhase(phases, CampPhaseKind.Chest, chest, bestCompanions, "chest", request, catalog);
            AddCompanionPhase(phases, CampPhaseKind.Torch, torch, bestCompanions, "torch", request, catalog);
            if (forge != null && bestForgeRoof != null)
            {
                // The forge is not one of the layout's companions, so a one-entry list is built
                // for it at the distance its roof was planned for, on the bench's local X axis.
                var forgeCompanion = new FieldShelterCompanion { Id = "forge", Template = TemplateOf(catalog, forge), OffsetX = bestForgeX, OffsetZ = 0f };
                AddCompanionPhase(phases, CampPhaseKind.Forge, forge, new List<FieldShelterCompanion> { forgeCompanion }, "forge", request, catalog);
                var forgeRoofPhase = new CampPhase
                {
                    Kind = CampPhaseKind.ForgeRoof, Blueprint = bestForgeRoof.Blueprint, Frame = bestForgeRoof.Frame, Pieces = bestForgeRoof.PieceCount,
                    X = bestForgeRoof.Frame.OriginX, Y = bestForgeRoof.Frame.OriginY, Z = bestForgeRoof.Frame.OriginZ,
                    YawDegrees = bestForgeRoof.Frame.YawDegrees,
                };
                foreach (var line in bestForgeRoof.Cost) forgeRoofPhase.Cost[line.Key] = line.Value;
                phases.Add(forgeRoofPhase);
            }
            if (request.Options.Smelter)
            {
                // The smelter phase has no blueprint, so CountStanding and the known-piece check
                // pass over it. It counts as standing only when the request's stations already
                // include a smelter.
                phases.Add(new CampPhase
                {
                    Kind = CampPhaseKind.Smelter, Blueprint = null, Pieces = 1, Standing = smelterStands ? 1 : 0, Prefab = "smelter",
                    X = site.X, Y = site.Y, Z = site.Z, YawDegrees = site.YawDegrees,
                });
            }

            // Each phase's Standing and cost are updated from the standing pieces before totals
            // are taken, so the bill below covers only the pieces still missing.
            foreach (CampPhase phase in phases) CountStanding(phase, request.Standing);
            plan.Standing = CampMaintenance.PartsStanding(phases);
            plan.Planned = wanted;
            // Stations found standing outside the plan's own phases are added to the standing
            // parts after PartsStanding.
            if (forgeStands) plan.Standing |= CampParts.Forge;
            if (smelterStands) plan.Standing |= CampParts.Smelter;

            // The bill sums only the phases still needed and merges equal item names. For example,
            // a needed shelter with 20 Wood and a needed fire with 5 Wood give 25 Wood.
            foreach (CampPhase phase in phases)
            {
                if (!phase.Needed) continue;
                foreach (var line in phase.Cost)
                    plan.Cost[line.Key] = (plan.Cost.TryGetValue(line.Key, out int sum) ? sum : 0) + line.Value;
            }

            // When a list of known pieces is given, every prefab in every needed phase must be on
            // it. The first unknown one, in phase order, stops the plan.
            if (request.KnownPieces != null)
            {
                foreach (CampPhase phase in phases.Where(p => p.Needed))
                {
                    foreach (string prefab in PrefabsOf(phase))
                    {
                        if (!request.KnownPieces.Contains(prefab))
                        {
                            plan.Outcome = CampOutcome.NoPieces;
                            plan.Detail = "the piece " + prefab + " is not known";
                            return plan;
                        }
                    }
                }
            }
            // This is checked before the build right and the hammer, so a fully standing camp is
            // Complete even when neither is available.
            if (!phases.Any(p => p.Needed))
            {
                plan.Outcome = CampOutcome.Complete;
                plan.Detail = "every part of the camp stands";
                return plan;
            }
            if (!request.BuildRight)
            {
                plan.Outcome = CampOutcome.NeedRight;
                plan.Detail = "the right to build is not granted";
                return plan;
            }
            if (!request.HammerReady)
            {
                plan.Outcome = CampOutcome.NeedHammer;
                plan.Detail = "no hammer";
                return plan;
            }

            // Shortfalls are listed in ordinal key order so the detail reads the same on every
            // run. A negative count held is shown as 0.
            foreach (var line in plan.Cost.OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                // An item absent from Materials leaves have at 0.
                request.Materials.TryGetValue(line.Key, out int have);
                if (have < line.Value)
                    plan.Missing.Add(new ArchMissing { Item = line.Key, Need = line.Value, Have = Math.Max(0, have) });
            }
            if (plan.Missing.Count == 0)
            {
                plan.Outcome = CampOutcome.Ready;
                plan.Detail = plan.ShelterShape;
                return plan;
            }

            // Only the needed phases are weighed. When carry reports no limit, the shortfall is
            // reported plainly; otherwise the build is staged.
            CampCarryView carry = CampCarry.Assess(request, phases.Where(p => p.Needed).ToList());
            if (!carry.Limited)
            {
                plan.Outcome = CampOutcome.NeedMaterials;
                plan.Detail = "short of " + string.Join(", ", plan.Missing.Select(m => m.Item + " " + m.Have + "/" + m.Need));
                return plan;
            }

            plan.Staged = true;
            plan.BillKg = carry.BillKg;
            plan.LimitKg = carry.LimitKg;
            plan.PackKg = carry.PackKg;
            plan.FirstStageKg = carry.FirstStageKg;
            // In the staged case the full shortfall list is dropped. It is rebuilt below against
            // the carry target only when no phase is paid yet.
            plan.Missing.Clear();
            // If at least one needed phase is already paid, the plan is Ready and builds in
            // stages. Kilograms are rounded to whole numbers in the invariant culture, for example
            // "2 phase(s) paid of 5, the whole bill would weigh the pack 412 kg of 300".
            if (carry.Paid >= 1)
            {
                plan.Outcome = CampOutcome.Ready;
                plan.Detail = plan.ShelterShape + "; in stages: " + carry.Paid + " phase(s) paid of " + phases.Count(p => p.Needed)
                    + ", the whole bill would weigh the pack " + carry.BillKg.ToString("0", CultureInfo.InvariantCulture)
                    + " kg of " + carry.LimitKg.ToString("0", CultureInfo.InvariantCulture);
                return plan;
            }
            // With nothing paid, the shortfall is measured against carry.Target rather than the
            // full bill.
            foreach (var line in carry.Target.OrderBy(t => t.Key, StringComparer.Ordinal))
            {
                request.Materials.TryGetValue(line.Key, out int have);
                if (have < line.Value)
                    plan.Missing.Add(new ArchMissing { Item = line.Key, Need = line.Value, Have = Math.Max(0, have) });
            }
            // PackFull is set when Fit is 0; the detail then starts with the pack weight, the
            // limit and the weight of the first stage.
            plan.PackFull = carry.Fit == 0;
            plan.Outcome = CampOutcome.NeedMaterials;
            plan.Detail = (plan.PackFull
                    ? "the pack has no room for the first phase (" + carry.PackKg.ToString("0", CultureInfo.InvariantCulture)
                      + " kg of " + carry.LimitKg.ToString("0", CultureInfo.InvariantCulture)
                      + ", +" + carry.FirstStageKg.ToString("0", CultureInfo.InvariantCulture) + " kg); "
                    : "in stages: ")
                + "short of " + string.Join(", ", plan.Missing.Select(m => m.Item + " " + m.Have + "/" + m.Need));
            return plan;
        }

        /// <summary>
        /// Builds the shelter request shared by the bench hut, the forge roof and the fire roof,
        /// and callers adjust fields afterwards. The build right and hammer are set true so the
        /// design is judged apart from them. The ground is wrapped in OwnGround so pieces the camp
        /// already has do not block their own spots.
        /// </summary>
        static FieldShelterRequest ShelterRequest(CampRequest request, CampSite site, StructurePieceTemplate station, ArchPieceSpec stationSpec, IArchPieceCatalog catalog, List<FieldShelterCompanion> companions)
        {
            var shelterRequest = new FieldShelterRequest
            {
                Station = station, StationX = site.X, StationY = site.Y, StationZ = site.Z, StationYawDegrees = site.YawDegrees,
                UseDistance = 2f, HaveNpc = true, NpcX = request.AnchorX, NpcZ = request.AnchorZ,
                WeatherFromDegrees = request.WeatherFromDegrees, Catalog = catalog, Validator = request.Validator,
                Ground = new OwnGround(request.Ground, request.Standing), KnownPieces = request.KnownPieces,
                BuildRight = true, HammerReady = true, AllowWalls = request.Options.AllowWalls,
                MaximumValidations = request.MaximumValidations, Companions = companions, PreferHut = true,
            };
            // The bench's prefab is listed as a nearby station in every request, including forge
            // and fire roofs where the bench is not the request's station.
            shelterRequest.StationsNearby.Add(stationSpec.Prefab);
            // the design is judged on its own merits; materials are counted afterwards
            foreach (string item in new[] { "Wood", "FineWood", "RoundLog", "Stone", "Resin", "DeerHide", "LeatherScraps", "Coal" })
                shelterRequest.Materials[item] = 100000;
            return shelterRequest;
        }

        /// <summary>
        /// Appends the rejecting reason to the planner's detail when there is one.
        /// </summary>
        static string Why(FieldShelterPlan attempt)
        {
            if (attempt.RejectedBy.Length != 0) return attempt.Detail + "; rejected: " + attempt.RejectedBy;
            return attempt.Detail;
        }

        /// <summary>
        /// Plans a roof over a forge placed forgeX metres along the bench's local X, and returns
        /// null with a reason when the spot or the roof fails. Only the X offset is rotated, so at
        /// yaw 0 a forgeX of -7 puts the forge 7 m toward -X from the bench.
        /// </summary>
        static FieldShelterPlan PlanForgeRoof(CampRequest request, CampSite site, int side, float forgeX, StructurePieceTemplate benchTemplate, ArchPieceSpec benchSpec, ArchPieceSpec forgeSpec, ArchPieceSpec chestSpec, float chestX, IArchPieceCatalog catalog, out string why)
        {
            why = "";
            double yaw = site.YawDegrees * Math.PI / 180.0;
            double cos = Math.Cos(yaw);
            double sin = Math.Sin(yaw);
            float x = site.X + (float)(forgeX * cos);
            float z = site.Z + (float)(-forgeX * sin);
            if (!request.Ground.TryHeight(x, z, out float y))
            {
                why = "no ground under the forge";
                return null;
            }
            if (request.Ground.IsWater(x, z))
            {
                why = "water under the forge";
                return null;
            }
            // Probes the forge spot and eight points 3.5 m around it at 45-degree steps, starting
            // due +Z in world axes. Any point without ground, on water or not buildable rejects
            // the spot.
            for (int i = 0; i < 9; i++)
            {
                double radius = i == 0 ? 0.0 : 3.5;
                double angle = (i - 1) * Math.PI / 4.0;
                float px = x + (float)(Math.Sin(angle) * radius);
                float pz = z + (float)(Math.Cos(angle) * radius);
                if (!request.Ground.TryHeight(px, pz, out _))
                {
                    why = "no ground near the forge";
                    return null;
                }
                if (request.Ground.IsWater(px, pz))
                {
                    why = "water near the forge";
                    return null;
                }
                if (!request.Ground.Buildable(px, pz, out _))
                {
                    why = "ground near the forge is not buildable";
                    return null;
                }
            }
            // The blocking test uses the request's ground directly, not the OwnGround wrapper, and
            // only at the forge spot itself.
            if (request.Ground.IsBlocked(x, z))
            {
                why = "something stands where the forge would";
                return null;
            }
            // Companions are given relative to the forge. The bench sits back at -forgeX. The
            // chest lands where the chosen layout puts it, at chestX in the bench frame.
            var companions = new List<FieldShelterCompanion>
            {
                new FieldShelterCompanion { Id = "bench", Template = benchTemplate, OffsetX = -forgeX, OffsetZ = 0f, Covered = false },
            };
            // Example: with the chest at chestX -3 and forgeX -7, the chest lies 4 m along +X from
            // the forge, and the bench lies 7 m along +X.
            if (chestSpec != null)
                companions.Add(new FieldShelterCompanion { Id = "chest", Template = TemplateOf(catalog, chestSpec), OffsetX = chestX - forgeX, OffsetZ = 0f, Covered = false });
            var forgeSite = new CampSite { X = x, Y = y, Z = z, YawDegrees = site.YawDegrees };
            // The forge takes the station role in this request, so the roof is planned over the
            // forge, with the bench and chest listed as uncovered companions.
            FieldShelterPlan roof = FieldShelterPlanner.Plan(ShelterRequest(request, forgeSite, TemplateOf(catalog, forgeSpec), benchSpec, catalog, companions));
            if (roof.Outcome != FieldShelterOutcome.Ready)
            {
                why = Why(roof);
                return null;
            }
            return roof;
        }

        /// <summary>
        /// Yields candidate layouts in the planner's order of preference: roofed-fire layouts at
        /// tier 0 with a rest point, the same at tier 1 without one, then plain tier-2 layouts. The
        /// enumeration is lazy, so the caller's break skips template lookups for the remaining
        /// layouts. Offsets are in the bench frame and mirrored by side.
        /// </summary>
        internal static IEnumerable<CampLayout> Layouts(CampOptions options, int side, IArchPieceCatalog catalog, ArchPieceSpec fire, ArchPieceSpec chest, ArchPieceSpec bed, ArchPieceSpec torch, bool roofedFire = false)
        {
            // With side 1, zSide -1 and fireX 7.5, the fire sits at (7.5, -1), the bed at (0, -2)
            // turned 90 degrees, and the chest and torch at (-4.4, 0) and (-4.4, 1.6).
            if (roofedFire && fire != null && bed != null)
            {
                foreach (int tier in new[] { 0, 1 })
                {
                    foreach (int zSide in new[] { 1, -1 })
                    {
                        foreach (float fireX in RoofedFireX)
                        {
                            var layout = new CampLayout { RoofedFire = true, Tier = tier, FireX = side * fireX, FireZ = zSide * 1f };
                            List<FieldShelterCompanion> companions = layout.Companions;
                            companions.Add(new FieldShelterCompanion { Id = "bed", Template = TemplateOf(catalog, bed), OffsetX = 0f, OffsetZ = zSide * 2f, YawDegrees = 90f, Covered = true, MinCover = 0.8 });
                            companions.Add(new FieldShelterCompanion { Id = "fire", Template = TemplateOf(catalog, fire), OffsetX = layout.FireX, OffsetZ = layout.FireZ, Covered = false });
                            if (chest != null)
                                companions.Add(new FieldShelterCompanion { Id = "chest", Template = TemplateOf(catalog, chest), OffsetX = -side * 4.4f, OffsetZ = 0f, Covered = false });
                            if (torch != null)
                                companions.Add(new FieldShelterCompanion { Id = "torch", Template = TemplateOf(catalog, torch), OffsetX = -side * 4.4f, OffsetZ = -zSide * 1.6f, Covered = false });
                            // Only tier 0 gets the rest point at (2 * side, zSide), between the
                            // bench and the fire. Tier 1 tries the same placement without it.
                            if (tier == 0)
                                layout.Rest = new FieldShelterRestPoint(side * 2f, zSide * 1f);
                            yield return layout;
                        }
                    }
                }
            }
            // Plain layouts vary only the fire distance. There are three candidates when a bed is
            // wanted, three shorter ones with only a fire, and a single layout at 0 when neither
            // is wanted; in that last case fire is null, so no fire companion is added.
            float[] fireDistances = options.Bed ? new[] { 4.4f, 4.9f, 4f } : options.Fire ? new[] { 3f, 3.6f, 4.2f } : new[] { 0f };
            foreach (float distance in fireDistances)
            {
                var layout = new CampLayout { Tier = 2, FireX = side * distance };
                List<FieldShelterCompanion> companions = layout.Companions;
                if (bed != null)
                    companions.Add(new FieldShelterCompanion { Id = "bed", Template = TemplateOf(catalog, bed), OffsetX = side * 2f, OffsetZ = 0f, Covered = true, MinCover = 0.8 });
                if (fire != null)
                    companions.Add(new FieldShelterCompanion { Id = "fire", Template = TemplateOf(catalog, fire), OffsetX = side * distance, OffsetZ = 0f, Covered = false });
                if (chest != null)
                    companions.Add(new FieldShelterCompanion { Id = "chest", Template = TemplateOf(catalog, chest), OffsetX = -side * 3f, OffsetZ = 0f, Covered = false });
                if (torch != null)
                    companions.Add(new FieldShelterCompanion { Id = "torch", Template = TemplateOf(catalog, torch), OffsetX = side * 0.5f, OffsetZ = 2.8f, Covered = false });
                yield return layout;
            }
        }

        /// <summary>
        /// Plans a roof-only cover centred on the fire of a roofed-fire layout, and rejects it when
        /// it would overlap the bench's hut. The fire's bench-frame offset is rotated into world
        /// axes the same way as the rest point.
        /// </summary>
        static FieldShelterPlan PlanFireRoof(CampRequest request, CampSite site, CampLayout layout, FieldShelterPlan hut, ArchPieceSpec benchSpec, ArchPieceSpec fireSpec, IArchPieceCatalog catalog, out string why)
        {
            why = "";
            double yaw = site.YawDegrees * Math.PI / 180.0;
            double cos = Math.Cos(yaw);
            double sin = Math.Sin(yaw);
            float x = site.X + (float)(layout.FireX * cos + layout.FireZ * sin);
            float z = site.Z + (float)(-layout.FireX * sin + layout.FireZ * cos);
            if (!request.Ground.TryHeight(x, z, out float y))
            {
                why = "no ground under the fire";
                return null;
            }
            if (request.Ground.IsWater(x, z))
            {
                why = "water under the fire";
                return null;
            }
            // Same probe as for the forge, with the eight outer points 3 m from the fire.
            for (int i = 0; i < 9; i++)
            {
                double radius = i == 0 ? 0.0 : 3.0;
                double angle = (i - 1) * Math.PI / 4.0;
                float px = x + (float)(Math.Sin(angle) * radius);
                float pz = z + (float)(Math.Cos(angle) * radius);
                if (!request.Ground.TryHeight(px, pz, out _))
                {
                    why = "no ground near the fire";
                    return null;
                }
                if (request.Ground.IsWater(px, pz))
                {
                    why = "water near the fire";
                    return null;
                }
                if (!request.Ground.Buildable(px, pz, out _))
                {
                    why = "ground near the fire is not buildable";
                    return null;
                }
            }
            // Every other piece is placed relative to the fire by subtracting the fire's offset.
            // For example, with the fire at (7, 1), the bench goes to (-7, -1) and a bed at (0, 2)
            // goes to (-7, 1).
            var companions = new List<FieldShelterCompanion>
            {
                new FieldShelterCompanion { Id = "bench", Template = TemplateOf(catalog, benchSpec), OffsetX = -layout.FireX, OffsetZ = -layout.FireZ, Covered = false },
            };
            foreach (FieldShelterCompanion companion in layout.Companions)
            {
                if (companion.Id == "fire") continue;
                companions.Add(new FieldShelterCompanion
                {
                    Id = companion.Id, Template = companion.Template,
                    OffsetX = companion.OffsetX - layout.FireX, OffsetZ = companion.OffsetZ - layout.FireZ,
                    YawDegrees = companion.YawDegrees, Covered = false,
                });
            }
            var fireSite = new CampSite { X = x, Y = y, Z = z, YawDegrees = site.YawDegrees };
            // RoofedFireTemplate turns the fire into a piece that requires a roof, with a roof
            // check point at its cover-check height.
            FieldShelterRequest roofRequest = ShelterRequest(request, fireSite, RoofedFireTemplate(TemplateOf(catalog, fireSpec)), benchSpec, catalog, companions);
            // The fire roof is a bare roof centred on the fire, with no walls and no preference
            // for a hut.
            roofRequest.StationAtCentre = true;
            roofRequest.RoofOnly = true;
            roofRequest.AllowWalls = false;
            roofRequest.PreferHut = false;
            FieldShelterPlan roof = FieldShelterPlanner.Plan(roofRequest);
            if (roof.Outcome != FieldShelterOutcome.Ready)
            {
                why = Why(roof);
                return null;
            }
            // The overlap is tested in the bench site's axes, with each plan padded by 1 m.
            if (Overlap(site, hut, roof))
            {
                why = "the fire's roof would touch the hut";
                return null;
            }
            return roof;
        }

        /// <summary>
        /// Tests whether the padded bounding boxes of two plans intersect in the site's local axes.
        /// The comparisons are strict, so boxes that only share an edge do not overlap. A plan with
        /// no pieces leaves an inverted box that overlaps nothing.
        /// </summary>
        public static bool Overlap(CampSite site, FieldShelterPlan a, FieldShelterPlan b)
        {
            Box(site, a, out double ax0, out double ax1, out double az0, out double az1);
            Box(site, b, out double bx0, out double bx1, out double bz0, out double bz1);
            return ax0 < bx1 && bx0 < ax1 && az0 < bz1 && bz0 < az1;
        }

        // the plan's pieces in the site's own axes, padded by a metre on every side
        static void Box(CampSite site, FieldShelterPlan plan, out double x0, out double x1, out double z0, out double z1)
        {
            x0 = z0 = double.MaxValue;
            x1 = z1 = double.MinValue;
            double yaw = site.YawDegrees * Math.PI / 180.0;
            double cos = Math.Cos(yaw);
            double sin = Math.Sin(yaw);
            foreach (ArchWorldPiece piece in plan.WorldPieces())
            {
                double dx = piece.X - site.X;
                double dz = piece.Z - site.Z;
                // This rotation undoes the bench-to-world rotation used for companions, so a piece
                // placed at a local offset comes back to that offset here.
                double localX = dx * cos - dz * sin;
                double localZ = dx * sin + dz * cos;
                x0 = Math.Min(x0, localX - 1.0);
                x1 = Math.Max(x1, localX + 1.0);
                z0 = Math.Min(z0, localZ - 1.0);
                z1 = Math.Max(z1, localZ + 1.0);
            }
        }

        /// <summary>
        /// Builds a roofed version of a fire's template. Every field is copied, except that the
        /// piece no longer requires a fire, has no bed spawn point, and requires a roof checked at
        /// a point above its origin.
        /// </summary>
        public static StructurePieceTemplate RoofedFireTemplate(StructurePieceTemplate fire)
        {
            // The roof check point sits FireCoverCheckOffset above the origin, or 0.5 m when that
            // offset is not positive.
            var template = new StructurePieceTemplate
            {
                Prefab = fire.Prefab, Role = fire.Role, Material = fire.Material, HasWearNTear = fire.HasWearNTear,
                Supports = fire.Supports, SupportWear = fire.SupportWear, RainWear = fire.RainWear,
                ForceCorrectComCalculation = fire.ForceCorrectComCalculation, ComOffset = fire.ComOffset,
                RoofCheckOffset = fire.RoofCheckOffset, MaxHealth = fire.MaxHealth, GroundOnly = fire.GroundOnly,
                GroundPiece = fire.GroundPiece, AllowedInDungeons = fire.AllowedInDungeons, Comfort = fire.Comfort,
                ComfortGroup = fire.ComfortGroup, RequiresFire = false, NeedsOpenSky = fire.NeedsOpenSky,
                Footprint = fire.Footprint, Leaky = fire.Leaky, HasBedSpawnPoint = false,
                FireCoverCheckOffset = fire.FireCoverCheckOffset, FireDisableCoverCheck = fire.FireDisableCoverCheck,
                HeatRadius = fire.HeatRadius, SmokeTestRadius = fire.SmokeTestRadius, SmokePoint = fire.SmokePoint,
                RequiresRoof = true, HasRoofCheckPoint = true,
                RoofCheckPoint = new StructureVec3(0f, fire.FireCoverCheckOffset > 0f ? fire.FireCoverCheckOffset : 0.5f, 0f),
            };
            // Colliders and cost lines are added one by one to the new template's own lists.
            foreach (StructureBox collider in fire.Colliders) template.Colliders.Add(collider);
            foreach (StructureCostLine line in fire.Cost) template.Cost.Add(line);
            return template;
        }

        /// <summary>
        /// Adds a one-piece phase for the companion with the given id, placed by rotating its
        /// bench-frame offset by the bench phase's yaw. Nothing is added when the spec is null or
        /// the layout has no such companion.
        /// </summary>
        static void AddCompanionPhase(List<CampPhase> phases, CampPhaseKind kind, ArchPieceSpec spec, List<FieldShelterCompanion> companions, string id, CampRequest request, IArchPieceCatalog catalog)
        {
            if (spec == null) return;
            FieldShelterCompanion companion = companions.FirstOrDefault(c => c.Id == id);
            if (companion == null) return;
            CampPhase benchPhase = phases[0];
            double yaw = benchPhase.YawDegrees * Math.PI / 180.0;
            double cos = Math.Cos(yaw);
            double sin = Math.Sin(yaw);
            float x = benchPhase.X + (float)(companion.OffsetX * cos + companion.OffsetZ * sin);
            float z = benchPhase.Z + (float)(-companion.OffsetX * sin + companion.OffsetZ * cos);
            // The piece sits on the ground at its own spot, falling back to the bench height where
            // the ground reports none. Passing that height as both y and groundY puts it at level
            // 0.
            float y = request.Ground.TryHeight(x, z, out float height) ? height : benchPhase.Y;
            // The companion's yaw is added to the bench yaw, so a bed turned 90 degrees beside a
            // bench at 270 gets 360, which Single wraps to 0 in the frame.
            phases.Add(Single(kind, spec, x, y, z, benchPhase.YawDegrees + companion.YawDegrees, y, catalog));
        }

        /// <summary>
        /// Wraps one piece in a 1x1 blueprint and its phase. The piece sits at grid cell (4, level,
        /// 4) with yaw 0, while the frame carries the world position and yaw.
        /// </summary>
        public static CampPhase Single(CampPhaseKind kind, ArchPieceSpec spec, float x, float y, float z, float yawDegrees, float groundY, IArchPieceCatalog catalog)
        {
            // Level counts quarter-metre steps above groundY, with halves rounded away from zero:
            // 0.3 m gives 1.2, so level 1, and 0.375 m gives 1.5, so level 2.
            int level = (int)Math.Round((y - groundY) / 0.25f, MidpointRounding.AwayFromZero);
            var piece = new ArchPiece
            {
                Prefab = spec.Prefab,
                Role = spec.Role,
                Family = spec.Family,
                Stage = ArchStage.Interior,
                Level = 0,
                X = 4,
                Y = level,
                Z = 4,
                Yaw = 0,
                Spec = spec,
                Box = ArchGrid.BoxOf(spec, 4, level, 4, 0),
                Slots = new[] { new ArchSlot(ArchSlotKind.Obj, 0, 0, (byte)kind, 0) },
                Group = "camp." + kind,
            };
            var blueprint = new ArchBlueprint
            {
                Spec = new ArchSpec { Kind = ArchKind.Shelter, Axis = 1, Cross = 1, WithInterior = false, WithExterior = false },
                CellsX = 1,
                CellsZ = 1,
                Footprint = new bool[,] { { true } },
                CatalogFingerprint = catalog.Fingerprint,
            };
            blueprint.Pieces.Add(piece);
            blueprint.Id = ArchIdentity.Of(blueprint);
            // The frame's yaw is wrapped into [0, 360), so -90 becomes 270 and 450 becomes 90,
            // while the phase's own YawDegrees keeps the raw value. The frame's origin is at
            // groundY.
            var phase = new CampPhase
            {
                Kind = kind, Blueprint = blueprint,
                Frame = new ArchSiteFrame(x, groundY, z, (yawDegrees % 360f + 360f) % 360f),
                Pieces = 1, Prefab = spec.Prefab, X = x, Y = y, Z = z, YawDegrees = yawDegrees,
            };
            // An item named twice in the spec's costs keeps the last amount.
            foreach (ArchCost cost in spec.Costs) phase.Cost[cost.Item] = cost.Amount;
            return phase;
        }

        // what already stands of a phase, and the cost of only the pieces still missing
        static void CountStanding(CampPhase phase, List<CampStandingPiece> standing)
        {
            // A phase without a blueprint keeps its cost untouched, and so does every phase when
            // nothing stands.
            if (phase.Blueprint == null || standing.Count == 0) return;
            List<ArchWorldPiece> world = ArchExport.ToWorld(phase.Blueprint, phase.Frame);
            List<ArchWorldPiece> missing = CampMaintenance.Missing(world, standing);
            // Standing is the number of world pieces not reported missing.
            phase.Standing = world.Count - missing.Count;
            var cost = new Dictionary<string, int>(StringComparer.Ordinal);
            // Missing world pieces are matched back to blueprint pieces by Index, and the cost is
            // rebuilt from those pieces' specs alone; a piece without a spec adds nothing. The
            // phase's old cost is then replaced, so a fully standing phase ends with an empty
            // cost.
            foreach (ArchPiece piece in phase.Blueprint.Pieces.Where(p => missing.Any(m => m.Index == p.Index)))
            {
                if (piece.Spec == null) continue;
                foreach (ArchCost line in piece.Spec.Costs)
                    cost[line.Item] = (cost.TryGetValue(line.Item, out int sum) ? sum : 0) + line.Amount;
            }
            phase.Cost.Clear();
            foreach (var line in cost) phase.Cost[line.Key] = line.Value;
        }

        /// <summary>
        /// Distinct prefab names used by a phase, compared ordinally. A phase without a blueprint
        /// yields none.
        /// </summary>
        static IEnumerable<string> PrefabsOf(CampPhase phase)
        {
            if (phase.Blueprint != null)
                return phase.Blueprint.Pieces.Select(p => p.Prefab).Distinct(StringComparer.Ordinal);
            return new string[0];
        }

        /// <summary>
        /// A spec's live template is preferred; otherwise the catalog's templates are searched by
        /// prefab. A prefab found in neither throws, and the exception ends the caller's planning.
        /// </summary>
        internal static StructurePieceTemplate TemplateOf(IArchPieceCatalog catalog, ArchPieceSpec spec)
        {
            if (spec.Live != null) return spec.Live;
            if (ArchStructureBridge.TemplatesFor(catalog).TryGet(spec.Prefab, out StructurePieceTemplate template)) return template;
            throw new InvalidOperationException("no template for " + spec.Prefab);
        }

        /// <summary>
        /// True for any value except NaN and the two infinities.
        /// </summary>
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// One candidate arrangement around the bench. Tier ranks preference, with 0 tried first.
        /// FireX and FireZ are the fire's offset in the bench frame, which PlanFireRoof also reads
        /// to place its roof. Companions are the pieces handed to the shelter planner.
        /// </summary>
        internal sealed class CampLayout
        {
            public FieldShelterRestPoint Rest;
            public bool RoofedFire;
            public int Tier;
            public float FireX;
            public float FireZ;
            public readonly List<FieldShelterCompanion> Companions = new List<FieldShelterCompanion>();
        }

        // The ground as the shelter planner sees it: what the camp already has standing
        // does not count as blocking its own spot.
        sealed class OwnGround : IFieldShelterGround
        {
            readonly ICampGround ground;
            readonly List<CampStandingPiece> standing;

            public OwnGround(ICampGround ground, List<CampStandingPiece> standing)
            {
                this.ground = ground;
                this.standing = standing;
            }

            public bool TryHeight(float x, float z, out float height) => ground.TryHeight(x, z, out height);

            public bool IsWater(float x, float z) => ground.IsWater(x, z);

            /// <summary>
            /// A blocked spot is freed when any standing camp piece lies within 1.2 m on both axes.
            /// The test is a square, not a circle, so a piece 1 m east and 1 m north still frees
            /// the spot.
            /// </summary>
            public bool IsBlocked(float x, float z)
            {
                if (!ground.IsBlocked(x, z)) return false;
                foreach (CampStandingPiece piece in standing)
                {
                    if (Math.Abs(piece.X - x) < 1.2f && Math.Abs(piece.Z - z) < 1.2f) return false;
                }
                return true;
            }
        }
    }
}
