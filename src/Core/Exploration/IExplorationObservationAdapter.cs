namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>
    /// Read-only evidence from the world for an exploration trip: what one loaded cell is, and
    /// whether loaded dry ground connects the companion to the chosen cell.
    /// </summary>
    public interface IExplorationObservationAdapter
    {
        /// <summary>False when the cell's zone is not loaded; fact is then default.</summary>
        bool TryProbeLoadedCell(long worldUid, ExplorationCell cell, out ExplorationCellFact fact);

        bool TryProveCorridor(long worldUid, double fromX, double fromY, double fromZ, ExplorationIslandDecision advice);
    }
}
