/*
 * Flag set of camp pieces, one bit each; Forge takes the top bit, so all eight bits of the byte
 * are in use.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    [Flags]
    public enum CampParts : byte
    {
        None = 0,
        Bench = 1 << 0,
        Roof = 1 << 1,
        Fire = 1 << 2,
        Chest = 1 << 3,
        Bed = 1 << 4,
        Torch = 1 << 5,
        Smelter = 1 << 6,
        Forge = 1 << 7
    }
}
