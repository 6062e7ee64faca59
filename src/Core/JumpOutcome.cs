namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What put them in the water, reported rather than guessed.</summary>
    public enum JumpOutcome : int
    {
        /// <summary>The instruction never arrived, so nothing is claimed.</summary>
        NotTried = 0,
        /// <summary>
        /// NotTried is 0, so an outcome that was never written still claims nothing.
        /// </summary>
        Jumped = 1,
        /// <summary>Valheim itself declined, so this one went over the side a different way.</summary>
        Refused = 2,
    }
}
