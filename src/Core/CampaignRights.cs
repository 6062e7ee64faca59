/*
 * Flag set of campaign rights, one bit each over the low six bits; None is the empty set.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    [Flags]
    public enum CampaignRights : byte
    {
        None = 0,
        Autonomy = 1 << 0,
        Boss = 1 << 1,
        Dungeon = 1 << 2,
        Build = 1 << 3,
        FarTravel = 1 << 4,
        Containers = 1 << 5
    }
}
