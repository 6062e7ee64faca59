using System;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    [Flags]
    public enum KbDestructibleKind
    {
        None = 0,
        Destructible = 1,
        TreeBase = 2,
        TreeLog = 4,
        MineRock = 8,
        MineRock5 = 16
    }
}
