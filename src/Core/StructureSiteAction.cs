namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What one site call would do for a claim's owner.</summary>
    public enum StructureSiteAction : byte
    {
        /// <summary>Start a claimed block at the site.</summary>
        Block,
        /// <summary>Remove one named piece, then place on the cleared ground.</summary>
        Cut,
        /// <summary>Another hand is already on it, or two subjects are chasing one site.</summary>
        Wait,
    }
}
