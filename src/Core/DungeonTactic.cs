using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Fighting habits a dungeon errand may use; a set of flags.</summary>
    [Flags]
    public enum DungeonTactic
    {
        None = 0,
        /// <summary>Hold a doorway or narrow passage so enemies come one at a time.</summary>
        FightInDoorway = 1,
        /// <summary>Draw single enemies off a group instead of charging it.</summary>
        PullOneByOne = 2,
    }
}
