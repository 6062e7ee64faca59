namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum TerrainAction : byte
    {
        /// <summary>There is nothing to change, or the work is not admissible.</summary>
        None,
        /// <summary>
        /// These give only the direction. The amount lives in TerrainJob.DepthMetres.
        /// </summary>
        Raise,
        Lower,
    }
}
