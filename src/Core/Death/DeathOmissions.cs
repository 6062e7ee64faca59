using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// Facts a death record could not establish. A capture starts with every flag set and
    /// clears one once its fact is established.
    /// </summary>
    [Flags]
    public enum DeathOmissions : byte
    {
        None = 0,
        /// <summary>Whether the body lay sheltered from the weather.</summary>
        Exposure = 1,
    }
}
