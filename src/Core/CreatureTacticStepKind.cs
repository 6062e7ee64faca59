/*
 * Byte-sized kind of tactic step; Prepare is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CreatureTacticStepKind : byte
    {
        Prepare,
        Approach,
        Answer,
        Rhythm,
        Priority,
        Damage,
        Danger,
        Plan
    }
}
