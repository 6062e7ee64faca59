/*
 * Declares the contracts for an arch site: a piece catalog searchable by prefab or by role, family
 * and pitch, and a world that supplies that catalog along with a validator, a budget, float ground
 * heights, per-frame terrain keyed by an integer centre, and a per-frame refusal string.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IArchPieceCatalog
    {
        IReadOnlyList<ArchPieceSpec> All { get; }

        bool TryGet(string prefab, out ArchPieceSpec spec);

        bool TryFind(ArchRole role, ArchFamily family, int pitch, out ArchPieceSpec spec);

        string Fingerprint { get; }
    }

    public interface IArchSiteWorld
    {
        IArchPieceCatalog Catalog { get; }

        IStructureValidator Validator { get; }

        ArchBudget Budget { get; }

        bool TryGround(float x, float z, out float y);

        IArchTerrain TerrainFor(ArchSiteFrame frame, int centerXQ, int centerZQ);

        string SiteRefusal(ArchSiteFrame frame);
    }
}
