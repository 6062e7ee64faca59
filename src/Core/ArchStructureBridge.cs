/*
 * Translates archetype blueprints, whose positions and sizes are whole quarter-metre steps, into
 * the metre-based structure model that a validator reads, and maps the validator's findings back
 * onto the blueprint. TemplatesFor derives one piece template per catalogue spec. ModelOf combines
 * those templates with the blueprint's pieces, a terrain adapter and interior sample points.
 * Evaluate runs the validator on that model and condenses its report, while Reinforce applies add
 * and upgrade suggestions to a clone that Reseal then renumbers. Piece ids made of p plus the
 * piece index link report entries to blueprint pieces, and IndexOf parses them back.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Bridges archetype blueprints to the shared structure model: the
/// archetype catalogue becomes piece templates, a validator checks the
/// blueprint, and the validator's suggestions can be applied back onto a
/// copy of the design.
/// </summary>
public static class ArchStructureBridge
{
    // ------------------------------------------------------------------
    // The catalogue: one piece template per archetype prefab, in metres.
    // ------------------------------------------------------------------

    /// <summary>Which physics class an archetype role plays. Anything not
    /// listed is decor.</summary>
    public static StructureRole RoleOf(ArchRole role)
    {
        // Chair, Bench, Table, Rug and Banner are not listed, so they become Decor here, though
        // TemplatesFor still gives them comfort groups. Gate maps to Fence, and both gable pieces
        // count as walls.
        switch (role)
        {
            case ArchRole.Floor: case ArchRole.DeckPlank: case ArchRole.PathTile: return StructureRole.Floor;
            case ArchRole.Pole: case ArchRole.BasePillar: return StructureRole.Pillar;
            case ArchRole.Beam: return StructureRole.Beam;
            case ArchRole.Wall: case ArchRole.WallHalf: case ArchRole.Window:
            case ArchRole.GableSlope: case ArchRole.GableApex: case ArchRole.WallQuarter: return StructureRole.Wall;
            case ArchRole.BaseWall: return StructureRole.Foundation;
            case ArchRole.Door: return StructureRole.Door;
            case ArchRole.Roof: case ArchRole.RoofRidge: case ArchRole.RoofOuterCorner:
            case ArchRole.RoofInnerCorner: case ArchRole.RoofCross: return StructureRole.Roof;
            case ArchRole.Ladder: case ArchRole.Stair: return StructureRole.Stairs;
            case ArchRole.Fence: case ArchRole.Gate: return StructureRole.Fence;
            case ArchRole.Bed: return StructureRole.Bed;
            case ArchRole.Chest: return StructureRole.Container;
            case ArchRole.Workbench: case ArchRole.Forge: case ArchRole.Extension: return StructureRole.Station;
            case ArchRole.FirePit: case ArchRole.Hearth: return StructureRole.Fireplace;
            default: return StructureRole.Decor;
        }
    }

    /// <summary>
    /// Any family other than Stone, Iron, CoreWood and Darkwood becomes plain Wood, which
    /// TemplatesFor subjects to rain wear on non-roof pieces.
    /// </summary>
    public static StructureMaterial MaterialOf(ArchFamily family)
    {
        switch (family)
        {
            case ArchFamily.Stone: return StructureMaterial.Stone;   // no rain wear either way
            case ArchFamily.Iron: return StructureMaterial.Iron;
            case ArchFamily.CoreWood: case ArchFamily.Darkwood: return StructureMaterial.HardWood;
            default: return StructureMaterial.Wood;
        }
    }

    /// <summary>
    /// Sets the template's Supports flag: every role except decor, beds, containers, stations and
    /// fireplaces counts as load bearing.
    /// </summary>
    static bool IsStructural(ArchRole role)
    {
        return RoleOf(role) != StructureRole.Decor && RoleOf(role) != StructureRole.Bed
            && RoleOf(role) != StructureRole.Container && RoleOf(role) != StructureRole.Station
            && RoleOf(role) != StructureRole.Fireplace;
    }

    /// <summary>Procedural metres of a catalogue measure in quarters.</summary>
    static float M(int q) { return q * 0.25f; }

    /// <summary>
    /// The procedural model catalogue for the archetype prefab list; a spec
    /// that carries a Live template contributes it unchanged.
    /// </summary>
    public static StructureCatalog TemplatesFor(IArchPieceCatalog catalog)
    {
        StructureCatalog cat = new StructureCatalog();
        foreach (ArchPieceSpec spec in catalog.All)
        {
            StructurePieceTemplate t;
            // A spec with a Live template skips all of the derivation below, so its own values
            // replace the computed defaults.
            if (spec.Live != null) { cat.Add(spec.Live); continue; }

            t = new StructurePieceTemplate
            {
                Prefab = spec.Prefab,
                Role = RoleOf(spec.Role),
                Material = MaterialOf(spec.Family),
                MaxHealth = 100f,
                HasWearNTear = true,
            };
            t.Supports = IsStructural(spec.Role);
            // Roof and gable pieces never get rain wear, whatever their material.
            bool roofy = spec.Role == ArchRole.Roof || spec.Role == ArchRole.RoofRidge || spec.Role == ArchRole.RoofCross
                || spec.Role == ArchRole.RoofOuterCorner || spec.Role == ArchRole.RoofInnerCorner
                || spec.Role == ArchRole.GableSlope || spec.Role == ArchRole.GableApex;
            // Only Wood and HardWood pieces that are not roofs wear in rain, so Stone and Iron
            // pieces never do.
            t.RainWear = !roofy && (t.Material == StructureMaterial.Wood || t.Material == StructureMaterial.HardWood);

            // Bounds and collider, shifted by the piece's pivot.
            t.Footprint = new StructureVec3(M(spec.SizeX), M(spec.SizeY), M(spec.SizeZ));
            // On each axis the collider centre is half the size minus the pivot, measured from the
            // pivot. For a spec 8 quarters wide with pivot 4, the X centre is 1 - 1 = 0 m, and for
            // a height of 14 with pivot 1 it is 1.75 - 0.25 = 1.5 m above the pivot.
            t.Colliders.Add(new StructureBox(
                M(spec.SizeX) / 2f - M(spec.PivotX), M(spec.SizeY) / 2f - M(spec.PivotY), M(spec.SizeZ) / 2f - M(spec.PivotZ),
                M(spec.SizeX), M(spec.SizeY), M(spec.SizeZ)));

            foreach (ArchCost c in spec.Costs) t.Cost.Add(new StructureCostLine(c.Item, c.Amount));

            t.RequiresRoof = spec.NeedsRoof;
            if (spec.NeedsRoof)
            {
                t.HasRoofCheckPoint = true;
                // The probe sits half a metre above the piece's top relative to its pivot, so a
                // piece 8 quarters tall with pivot 0 is checked at 2 + 0.5 = 2.5 m.
                t.RoofCheckPoint = new StructureVec3(0f, M(spec.SizeY) - M(spec.PivotY) + 0.5f, 0f);
            }
            // The spec's comfort is copied first so that the bed case below can replace it with a
            // fixed 2.
            t.Comfort = spec.Comfort;
            switch (spec.Role)
            {
                case ArchRole.Bed:
                    t.Comfort = 2f;
                    t.ComfortGroup = "Bed";
                    t.HasBedSpawnPoint = true;
                    // The spawn point is 0.3 m above the piece's top, on the pivot's vertical
                    // axis.
                    t.BedSpawnPoint = new StructureVec3(0f, M(spec.SizeY) - M(spec.PivotY) + 0.3f, 0f);
                    break;
                case ArchRole.Chair: case ArchRole.Bench: t.ComfortGroup = "Chair"; break;
                case ArchRole.Table: t.ComfortGroup = "Table"; break;
                case ArchRole.Rug: t.ComfortGroup = "Carpet"; break;
                case ArchRole.Banner: t.ComfortGroup = "Banner"; break;
                // Fire pieces get a 3 m heat radius and a smoke sample one metre above the pivot.
                case ArchRole.FirePit: case ArchRole.Hearth:
                    t.ComfortGroup = "Fire";
                    t.HeatRadius = 3f;
                    t.FireCoverCheckOffset = 0.5f;
                    t.SmokeTestRadius = 0.3f;
                    t.SmokePoint = new StructureVec3(0f, 1f, 0f);
                    break;
            }
            cat.Add(t);
        }
        return cat;
    }

    /// <summary>
    /// The blueprint as the backend's shared piece model, with interior
    /// points for dwelling kinds.
    /// </summary>
    public static StructureModel ModelOf(ArchBlueprint bp, IArchPieceCatalog catalog, IArchTerrain terrain, System.Func<string, bool> allowNew = null)
    {
        // Templates are rebuilt from the catalogue on every call.
        StructureCatalog cat = TemplatesFor(catalog);
        // Every prefab the blueprint already uses stays in the catalogue;
        // any other prefab must pass allowNew.
        if (allowNew != null)
        {
            // The comparison is ordinal, so prefab names that differ only in case count as
            // different.
            HashSet<string> present = new HashSet<string>(System.Linq.Enumerable.Select(bp.Pieces, (ArchPiece p) => p.Prefab), System.StringComparer.Ordinal);
            StructureCatalog filtered = new StructureCatalog();
            // The prefab list is copied first, so the filtered catalogue is built from a fixed
            // snapshot.
            foreach (string prefab in System.Linq.Enumerable.ToList(cat.Prefabs))
            {
                StructurePieceTemplate t;
                // A template the blueprint already uses is kept even when allowNew would refuse
                // it, so existing pieces never lose their template.
                if (cat.TryGet(prefab, out t) && (present.Contains(prefab) || Allowed(allowNew, prefab))) filtered.Add(t);
            }
            cat = filtered;
        }
        StructureModel model = new StructureModel(cat, new BlueprintTerrain(terrain));
        // Ids use the invariant culture so that IndexOf can parse the index back. Positions go
        // from quarters to metres, and yaw goes from quarter turns to degrees.
        foreach (ArchPiece p in bp.Pieces)
            model.Add(new StructurePiece("p" + p.Index.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Prefab,
                new StructureVec3(M(p.X), M(p.Y), M(p.Z)), StructureQuat.Yaw(p.Yaw * 90f)));

        // Interior points for dwelling kinds: the cell nearest the footprint's
        // centroid, and on larger footprints a second cell at least three
        // cells away from it.
        List<StructureVec3> pts = new List<StructureVec3>();
        // Only these five kinds get interior points, and every other kind leaves InteriorPoints
        // empty.
        if (bp.Spec.Kind == ArchKind.SmallHouse || bp.Spec.Kind == ArchKind.Hall
            || bp.Spec.Kind == ArchKind.Workshop || bp.Spec.Kind == ArchKind.Storehouse || bp.Spec.Kind == ArchKind.Tower)
        {
            double scx = 0, scz = 0; int n = 0;
            // Finds the centroid of the occupied cells from their cell centres; for a full 2 by 2
            // footprint it lands at (1, 1).
            for (int x = 0; x < bp.CellsX; x++)
                for (int z = 0; z < bp.CellsZ; z++)
                    if (bp.HasCell(x, z)) { scx += x + 0.5; scz += z + 0.5; n++; }
            // An empty footprint adds no interior points.
            if (n > 0)
            {
                scx /= n; scz /= n;
                List<(double key, int x, int z)> cells = new List<(double, int, int)>();
                for (int x = 0; x < bp.CellsX; x++)
                    for (int z = 0; z < bp.CellsZ; z++)
                        if (bp.HasCell(x, z)) cells.Add(((x + 0.5 - scx) * (x + 0.5 - scx) + (z + 0.5 - scz) * (z + 0.5 - scz), x, z));
                // Sorts cells by squared distance to the centroid and breaks ties by x, then z, so
                // the choice is repeatable. In the 2 by 2 case all four cells lie 0.5 away when
                // squared, so cell (0, 0) comes first.
                cells.Sort((a, b) => a.key != b.key ? a.key.CompareTo(b.key) : (a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z)));
                // Innermost cell first.
                (double key, int x, int z) first = cells[0];
                // A cell spans 8 quarters, so its centre is 4 quarters in: cell 3 sits at 28
                // quarters, which is 7 m. The height is one metre above the floor top.
                pts.Add(new StructureVec3(M(first.x * 8 + 4), M(bp.FloorTopQ) + 1f, M(first.z * 8 + 4)));
                // A second point is sought only on footprints of 18 or more cells. It is the most
                // central cell at a Manhattan distance of 3 or more from the first.
                if (n >= 18)
                {
                    var deep = System.Linq.Enumerable.FirstOrDefault(cells, (c) => System.Math.Abs(c.x - first.x) + System.Math.Abs(c.z - first.z) >= 3);
                    // FirstOrDefault yields an all-zero tuple when no cell is far enough away. A
                    // real match cannot look like that, because a cell with key zero lies on the
                    // centroid, sorts first and is at distance zero from itself.
                    if (deep.key > 0 || deep.x != 0 || deep.z != 0)
                        pts.Add(new StructureVec3(M(deep.x * 8 + 4), M(bp.FloorTopQ) + 1f, M(deep.z * 8 + 4)));
                }
            }
        }
        foreach (StructureVec3 pt in pts) model.InteriorPoints.Add(pt);

        return model;
    }

    /// <summary>A predicate that throws counts as a refusal.</summary>
    static bool Allowed(System.Func<string, bool> allow, string prefab)
    {
        // Any exception from the predicate is caught and treated as a refusal.
        try { return allow(prefab); } catch (System.Exception) { return false; }
    }

    /// <summary>Run the shared validator over the blueprint and sort the
    /// findings: support ratios, counted facts, unresolved suggestions and
    /// station roof judgements.</summary>
    public static ArchStructuralResult Evaluate(ArchBlueprint bp, IArchPieceCatalog catalog, IArchTerrain terrain, IStructureValidator validator, StructureOptions options = null, System.Func<string, bool> allowNew = null)
    {
        ArchStructuralResult res = new ArchStructuralResult();
        // Without a validator, the result is returned as constructed: no model is built and
        // Available is never set to true.
        if (validator == null) return res;
        options = options ?? new StructureOptions();
        StructureModel model = ModelOf(bp, catalog, terrain, allowNew);
        StructureReport report = validator.Validate(model, options);
        res.Available = true;
        res.Report = report;
        res.Verdict = report.Verdict;
        res.FirstFailingId = report.FirstFailingId;
        res.FirstReason = report.FirstFailingReason;

        double ratioSum = 0;
        int ratioCount = 0;
        foreach (StructurePieceResult pr in report.Pieces)
        {
            // Collapsing and unsafe pieces are counted before the unknown check, and unknown
            // pieces add to neither ratio.
            if (pr.Verdict == StructureVerdict.Collapses || pr.Verdict == StructureVerdict.Unsafe) res.Failing++;
            if (pr.Verdict == StructureVerdict.Unknown) { res.UnknownPieces++; continue; }
            // Pieces with no positive minimum support are skipped, which keeps the division below
            // from dividing by zero.
            if (pr.MinSupport <= 0) continue;
            // Compares support held with support needed: 3 against a minimum of 2 gives 1.5, and a
            // value below 1 means less than the minimum.
            double ratio = pr.Support / pr.MinSupport;
            res.MinRatio = System.Math.Min(res.MinRatio, ratio);
            ratioSum += ratio;
            ratioCount++;
        }
        // With no qualifying pieces the mean is 0.
        res.MeanRatio = ratioCount == 0 ? 0 : ratioSum / ratioCount;

        // The report's index is read as a position in the piece list, which matches the ids when
        // indices run contiguously from zero, as Reseal makes them.
        if (report.FirstFailingIndex >= 0 && report.FirstFailingIndex < bp.Pieces.Count)
            res.FirstFailingPrefab = bp.Pieces[report.FirstFailingIndex].Prefab;

        // A blueprint counts as lifted when any piece is in the pile group or is a base wall.
        bool liftedByDesign = System.Linq.Enumerable.Any(bp.Pieces, (ArchPiece p) => p.Group == "pile" || p.Role == ArchRole.BaseWall);

        // On a blueprint raised on piles or base walls, terrain facts about
        // its "floor." floor pieces are not counted.
        bool ShouldCountFact(StructureFact x)
        {
            // Only terrain facts on lifted blueprints can be excluded, and every other fact
            // counts.
            if (!liftedByDesign || x.Kind != StructureFactKind.Terrain) return true;
            int idx = IndexOf(x.PieceId, -1);
            // Facts whose piece id does not parse, or points out of range, are still counted.
            return idx < 0 || idx >= bp.Pieces.Count
                || !(bp.Pieces[idx].Role == ArchRole.Floor && bp.Pieces[idx].Group.StartsWith("floor.", System.StringComparison.Ordinal));
        }

        // The total and the satisfied count use the same filter, so the satisfied count never
        // exceeds the total.
        res.FactsTotal = System.Linq.Enumerable.Count(report.Facts, ShouldCountFact);
        res.FactsSatisfied = System.Linq.Enumerable.Count(report.Facts, (StructureFact x) => x.Satisfied && ShouldCountFact(x));
        // Every suggestion is passed on as unresolved here, and Reinforce is the step that acts on
        // them.
        foreach (StructureSuggestion s in report.Suggestions) res.Unresolved.Add(s);

        // Carry the validator's station roof judgements forward.
        foreach (StructureFact f in report.Facts)
        {
            if (f.Kind != StructureFactKind.Station) continue;
            // Only these three fact keys are carried forward, and any other station fact is
            // ignored.
            bool ok = f.Key == "structure.fact.station_roof_ok", none = f.Key == "structure.fact.station_no_roof",
                 exposed = f.Key == "structure.fact.station_exposed";
            if (!ok && !none && !exposed) continue;
            int idx = IndexOf(f.PieceId, -1);
            if (idx < 0 || idx >= bp.Pieces.Count) continue;
            ArchPiece ap = bp.Pieces[idx];
            // Reason is empty when the roof is ok and otherwise reads "no_roof" or "exposed";
            // Cover carries the fact's value.
            res.StationRoofs.Add(new ArchStationRoof { PieceIndex = idx, Prefab = ap.Prefab, Role = ap.Role,
                Satisfied = ok, Cover = f.Value, Reason = ok ? "" : (none ? "no_roof" : "exposed") });
        }
        return res;
    }

    /// <summary>Apply the validator's suggestions to a clone of the design,
    /// returning it (resealed) or null when nothing could be applied. An
    /// added piece must be catalogued, allowed and clash with no piece
    /// already placed; a material upgrade must be allowed and keep the
    /// piece's role.</summary>
    public static ArchBlueprint Reinforce(ArchBlueprint bp, IArchPieceCatalog catalog, IArchTerrain terrain, IList<StructureSuggestion> suggestions, out int applied, System.Func<string, bool> allow = null)
    {
        applied = 0;
        // All edits go to the clone, whose pieces are new objects, so the caller's blueprint keeps
        // its own piece fields.
        ArchBlueprint clone = Clone(bp);
        List<ArchPiece> pieces = clone.Pieces;
        int extra = 0;
        // Hosts are looked up in the order before any insertion, so the
        // indices the suggestions name stay valid.
        List<ArchPiece> before = System.Linq.Enumerable.ToList(pieces);
        foreach (StructureSuggestion s in suggestions)
        {
            // A suggestion without a parsable, in-range id has no host. Additions for it go at the
            // end of the list, and an upgrade for it must find its piece by position.
            int at = IndexOf(s.ForPieceId, -1);
            ArchPiece host = at >= 0 && at < before.Count ? before[at] : null;
            switch (s.Kind)
            {
                case StructureSuggestionKind.AddPillar:
                case StructureSuggestionKind.AddBeam:
                case StructureSuggestionKind.AddSupportOnGround:
                {
                    ArchPieceSpec spec;
                    // An addition needs a catalogue spec and, when a predicate is given, that
                    // predicate's approval; otherwise the suggestion is skipped.
                    if (!catalog.TryGet(s.Prefab, out spec) || (allow != null && !Allowed(allow, s.Prefab))) continue;
                    // The suggestion's cell, snapped to the lattice, and its yaw
                    // in quarter turns.
                    int x = (int)System.Math.Round(s.Position.X / 0.25f), y = (int)System.Math.Round(s.Position.Y / 0.25f),
                        z = (int)System.Math.Round(s.Position.Z / 0.25f);
                    // Normalises yaw to 0 through 3 quarter turns: -90 degrees rounds to -1 and
                    // becomes 3, and 450 degrees rounds to 5 and becomes 1.
                    int yaw = (((int)System.Math.Round(s.Yaw / 90f)) % 4 + 4) % 4;
                    // The new piece goes in front of its host, so it comes before the piece it
                    // supports in list order.
                    int insertAt = host != null ? pieces.IndexOf(host) : pieces.Count;
                    // Refuse any cell whose box would clash with an existing piece.
                    ArchBox candidateBox = ArchGrid.BoxOf(spec, x, y, z, yaw);
                    // The check runs against the current list, including pieces inserted by
                    // earlier suggestions, so two suggestions for the same place cannot both land.
                    if (System.Linq.Enumerable.Any(pieces, (ArchPiece q) => q.Box.Clashes(candidateBox, 2))) continue;
                    // Each inserted piece gets its own slot number, which counts up through extra.
                    ArchSlot sl = new ArchSlot(ArchSlotKind.Node, x, z, 200 + extra++, y);
                    ArchPiece ins = new ArchPiece
                    {
                        Prefab = spec.Prefab, Role = spec.Role, Family = spec.Family,
                        Stage = s.Kind == StructureSuggestionKind.AddBeam ? ArchStage.Walls : ArchStage.Posts,
                        Level = 0, X = x, Y = y, Z = z, Yaw = yaw, Spec = spec,
                        Box = ArchGrid.BoxOf(spec, x, y, z, yaw), Slots = new[] { sl }, Group = "reinforce",
                    };
                    // The clamp keeps the index in range: a host that is no longer found gives -1,
                    // which becomes 0.
                    pieces.Insert(System.Math.Max(0, System.Math.Min(pieces.Count, insertAt)), ins);
                    applied++;
                    break;
                }
                case StructureSuggestionKind.UpgradeMaterial:
                {
                    ArchPieceSpec rep;
                    if (!catalog.TryGet(s.ReplacementPrefab, out rep)) break;
                    if (allow != null && !Allowed(allow, s.ReplacementPrefab)) break;
                    // The piece the suggestion names by prefab and position,
                    // falling back to the host.
                    ArchPiece target = System.Linq.Enumerable.FirstOrDefault(pieces, (ArchPiece p) => p.Prefab == s.Prefab
                        && System.Math.Abs(M(p.X) - s.Position.X) < 0.3f && System.Math.Abs(M(p.Z) - s.Position.Z) < 0.3f
                        && System.Math.Abs(M(p.Y) - s.Position.Y) < 0.3f) ?? host;
                    // The target is the first piece with the named prefab within 0.3 m on every
                    // axis, falling back to the host. It must share the replacement's role;
                    // otherwise nothing changes and nothing is counted.
                    if (target != null && target.Role == rep.Role)
                    {
                        target.Prefab = rep.Prefab; target.Family = rep.Family; target.Spec = rep;
                        // The box is recomputed because the replacement spec can differ in size or
                        // pivot.
                        target.Box = ArchGrid.BoxOf(rep, target.X, target.Y, target.Z, target.Yaw);
                        applied++;
                    }
                    break;
                }
            }
        }
        // When nothing was applied the clone is dropped without resealing, and the null result
        // tells callers that nothing changed.
        if (applied == 0) return null;
        Reseal(clone, terrain);
        return clone;
    }

    // Parses a piece id of the form p<index>, or returns the fallback.
    static int IndexOf(string id, int fallback)
    {
        int n;
        // NumberStyles.None accepts only digits, so "p12" gives 12, while "p-1", "p 3" or a bare
        // "p" give the fallback.
        if (id.Length > 1 && id[0] == 'p' && int.TryParse(id.Substring(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
        return fallback;
    }

    /// <summary>Deep copy of an archetype blueprint.</summary>
    public static ArchBlueprint Clone(ArchBlueprint bp)
    {
        // The spec goes through its own Clone method, while the other fields are assigned as they
        // stand.
        ArchBlueprint copy = new ArchBlueprint
        {
            Id = bp.Id, Spec = bp.Spec.Clone(), Footprint = bp.Footprint,
            CellsX = bp.CellsX, CellsZ = bp.CellsZ, FloorTopQ = bp.FloorTopQ, WallTopQ = bp.WallTopQ, ApexQ = bp.ApexQ,
            CatalogFingerprint = bp.CatalogFingerprint,
        };
        foreach (ArchPiece p in bp.Pieces)
        {
            copy.Pieces.Add(new ArchPiece
            {
                Index = p.Index, Prefab = p.Prefab, Role = p.Role, Family = p.Family, Stage = p.Stage,
                Level = p.Level, X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw, Box = p.Box, Slots = p.Slots,
                Group = p.Group, Spec = p.Spec, SupportedBy = p.SupportedBy, Grounded = p.Grounded,
            });
        }
        return copy;
    }

    /// <summary>Renumber a structurally edited blueprint, recompute its
    /// identity and contact graph.</summary>
    public static void Reseal(ArchBlueprint bp, IArchTerrain terrain)
    {
        // Renumbering comes first, so the identity and contacts are computed over the final
        // indices and the piece ids match list positions.
        for (int i = 0; i < bp.Pieces.Count; i++) bp.Pieces[i].Index = i;
        bp.Id = ArchIdentity.Of(bp);
        ArchContacts.Compute(bp, terrain);
    }

    sealed class BlueprintTerrain : IStructureTerrain
    {
        readonly IArchTerrain terrain;

        public BlueprintTerrain(IArchTerrain terrain) { this.terrain = terrain; }

        public float HeightAt(float x, float z)
        {
            // Interpolates bilinearly over the quarter-metre ground lattice, working in quarters
            // and converting to metres at the end. At x = 0.3 m, ix is 1.2, so x0 is 1 and fx is
            // 0.2, which weights column 1 by 0.8 and column 2 by 0.2.
            float ix = x / 0.25f, iz = z / 0.25f;
            int x0 = (int)System.Math.Floor(ix), z0 = (int)System.Math.Floor(iz);
            float fx = ix - x0, fz = iz - z0;
            float h00 = H(x0, z0), h10 = H(x0 + 1, z0), h01 = H(x0, z0 + 1), h11 = H(x0 + 1, z0 + 1);
            return (h00 * (1 - fx) * (1 - fz) + h10 * fx * (1 - fz)
                 + h01 * (1 - fx) * fz + h11 * fx * fz) * 0.25f;
        }

        float H(int xq, int zq)
        {
            int h;
            // A cell without ground reports -1000 quarters.
            return terrain.TryGroundQ(xq, zq, out h) && h != int.MinValue ? h : -1000;
        }
    }
}
