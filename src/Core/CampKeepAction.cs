/*
 * Byte-sized flag for whether a kept camp should be assessed.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampKeepAction : byte
    {
        None,
        Assess
    }
}
