using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The functional facts of a validated structure: whether each station and bed that needs a
    /// roof has one and has a fire in reach, whether each fire is rain-covered, whether beds are
    /// sheltered on all sides, the comfort total, and the no-building-fall rule when asked for.
    /// Chosen here (the code does not state it): a bed counts as sheltered when at least 80% of
    /// the cover rays are blocked.
    /// </summary>
    internal static class StructureFacts
    {
        public const double ShelterCover = 0.8;

        public static void Add(StructureScene scene, StructureReport report, StructureOptions options)
        {
            float comfort = 0f;
            var groups = new System.Collections.Generic.Dictionary<string, float>(StringComparer.Ordinal);
            foreach (StructureNode node in scene.Nodes)
            {
                StructurePieceTemplate t = node.Template;
                if (!node.Known || node.Fallen || t == null) continue;
                string id = node.Piece.Id;
                bool bed = t.HasBedSpawnPoint;
                StructureFactKind kind = bed ? StructureFactKind.Bed : StructureFactKind.Station;
                V3 point = bed ? node.Position + node.Rotation.Rotate(V3.From(t.BedSpawnPoint)) : node.Position + new V3(0, t.RoofCheckOffset, 0);
                if (t.RequiresRoof || bed)
                {
                    bool roof = scene.IsUnderRoof(point, node.Index);
                    Add(report, kind, roof ? (bed ? StructureTexts.FactBedRoofOk : StructureTexts.FactStationRoofOk)
                        : (bed ? StructureTexts.FactBedNoRoof : StructureTexts.FactStationNoRoof), roof, id);
                }
                if (t.RequiresFire)
                {
                    bool fire = FireInReach(scene, point, node.Index);
                    Add(report, kind, fire ? (bed ? StructureTexts.FactBedFireOk : StructureTexts.FactStationFireOk)
                        : (bed ? StructureTexts.FactBedNoFire : StructureTexts.FactStationNoFire), fire, id);
                }
                if (bed)
                {
                    double cover = scene.CoverFraction(point, 0.5, out bool _);
                    bool sheltered = cover >= ShelterCover;
                    Add(report, StructureFactKind.Enclosure, sheltered ? StructureTexts.FactShelterOk : StructureTexts.FactShelterOpen, sheltered, id, (float)cover);
                }
                if (t.HeatRadius > 0f && !t.FireDisableCoverCheck)
                {
                    bool covered = scene.IsUnderRoof(node.Position + new V3(0, t.FireCoverCheckOffset, 0), node.Index);
                    Add(report, StructureFactKind.Fire, covered ? StructureTexts.FactFireCovered : StructureTexts.FactFireRainExposed, covered, id);
                }
                // Comfort counts the best piece of each group once; pieces without a group all count.
                if (t.Comfort > 0f)
                {
                    if (t.ComfortGroup.Length == 0) comfort += t.Comfort;
                    else groups[t.ComfortGroup] = Math.Max(t.Comfort, groups.TryGetValue(t.ComfortGroup, out float g) ? g : 0f);
                }
            }
            foreach (float g in groups.Values) comfort += g;
            Add(report, StructureFactKind.Comfort, StructureTexts.FactComfort, comfort > 0f, "", comfort);
            if (options.NoBuildingFall)
                Add(report, StructureFactKind.World, StructureTexts.FactNoBuildingFall, report.Verdict != StructureVerdict.Collapses, "");
        }

        private static bool FireInReach(StructureScene scene, V3 point, int self)
        {
            foreach (StructureNode n in scene.Nodes)
                if (n.Index != self && n.Known && !n.Fallen && n.Template != null && n.Template.HeatRadius > 0f
                    && V3.Distance(n.Position, point) <= n.Template.HeatRadius) return true;
            return false;
        }

        private static void Add(StructureReport report, StructureFactKind kind, string key, bool satisfied, string pieceId, float value = 0f)
        {
            report.Facts.Add(new StructureFact { Kind = kind, Key = key, Satisfied = satisfied, PieceId = pieceId, Value = value });
        }
    }
}
