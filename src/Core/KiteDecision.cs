namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// None is 0, so a zeroed decision neither steps back nor shoots.
    /// </summary>
    public enum KiteDecision : byte
    {
        /// <summary>No or far part</summary>
        None = 0,

        /// <summary>Move back a bit</summary>
        StepBack = 1,

        /// <summary>Shoot at it</summary>
        Shoot = 2,
    }
}
