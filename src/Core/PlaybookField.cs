/*
 * Flags naming playbook fields, one bit each from Defence (1) to Consumables (256), combined with
 * OR inside a ushort.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    [Flags]
    public enum PlaybookField : ushort
    {
        None = 0,
        Defence = 1 << 0,
        Fallback = 1 << 1,
        Roll = 1 << 2,
        Band = 1 << 3,
        KeepRange = 1 << 4,
        Punish = 1 << 5,
        Rank = 1 << 6,
        Flags = 1 << 7,
        Consumables = 1 << 8
    }
}
