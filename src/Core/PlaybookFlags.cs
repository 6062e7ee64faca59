/*
 * Flags describing playbook traits, one bit each from StaggerImmune at bit 0 to KeepMoving at bit
 * 22, held in a uint and combined with OR. For example Flying | Boss is 2048 + 4096 = 6144, and
 * None, zero, sets no trait.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    [Flags]
    public enum PlaybookFlags : uint
    {
        None = 0,
        StaggerImmune = 1 << 0,
        Healer = 1 << 1,
        Buffer = 1 << 2,
        Summoner = 1 << 3,
        Area = 1 << 4,
        Ranged = 1 << 5,
        Combo = 1 << 6,
        OneShot = 1 << 7,
        Charger = 1 << 8,
        Volley = 1 << 9,
        NoDamage = 1 << 10,
        Flying = 1 << 11,
        Boss = 1 << 12,
        Immobile = 1 << 13,
        Fast = 1 << 14,
        Slow = 1 << 15,
        Pack = 1 << 16,
        PoisonCloud = 1 << 17,
        ColdZone = 1 << 18,
        FireZone = 1 << 19,
        Invulnerable = 1 << 20,
        DenyRange = 1 << 21,
        KeepMoving = 1 << 22
    }
}
