/*
 * Reports whether a ZDO has the game's cheated mark.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class StationCheatMark
    {
        /// <summary>
        /// Decided once, by whether the game assembly defines a CheatUtils type.
        /// </summary>
        private static readonly bool RevisedCheatMark = typeof(ZDO).Assembly.GetType("CheatUtils") != null;

        internal static bool IsCheated(ZDO zdo)
        {
            // A null ZDO counts as not cheated.
            return zdo != null && GameCompatibility.IsCheatedMark(zdo.GetInt(ZDOVars.s_cheated, 0), RevisedCheatMark);
        }
    }
}
