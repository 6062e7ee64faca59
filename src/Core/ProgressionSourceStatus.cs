/*
 * Three source states for progression; Unknown, the first, is the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ProgressionSourceStatus
    {
        Unknown,
        Known,
        Exhausted
    }
}
