/*
 * Structure contracts: a piece-template catalog by prefab that also lists its prefabs, terrain
 * height at x and z, and a validator that checks a model, or additions to it, against options and
 * returns a report.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IStructureCatalog
    {
        bool TryGet(string prefab, out StructurePieceTemplate template);
        IEnumerable<string> Prefabs { get; }
    }

    public interface IStructureTerrain
    {
        float HeightAt(float x, float z);
    }

    public interface IStructureValidator
    {
        StructureReport Validate(StructureModel model, StructureOptions options);
        StructureReport ValidatePlacement(StructureModel model, IReadOnlyList<StructurePiece> additions, StructureOptions options);
    }
}
