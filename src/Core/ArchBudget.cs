using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Everything a gate needs to consider an arch: what the pouch and nearby
    /// chests hold, what the pack affords, which stations are close, which
    /// pieces the game even has, and whether an item can be produced here at all.
    /// </summary>
    public sealed class ArchBudget
    {
        public readonly Dictionary<string, int> Have =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> Chests =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly HashSet<string> StationsNearby =
            new HashSet<string>(StringComparer.Ordinal);
        public bool AllowChests;
        public HashSet<string> KnownPieces;
        public float CarryLimitKg;
        public float PackKg;

        public Func<string, float> UnitWeightKg;
        public Func<string, bool> CanObtain;

        public int Available(string item)
        {
            var pouch = Have.TryGetValue(item, out var p) ? p : 0;
            // Chest stock counts only when AllowChests is set; otherwise the chest lookup is
            // skipped and only the pouch counts.
            var chest = AllowChests && Chests.TryGetValue(item, out var c) ? c : 0;
            return pouch + chest;
        }

        public bool Obtainable(string item)
        {
            // With no CanObtain delegate every item is treated as obtainable; a delegate that
            // throws marks the item unobtainable rather than letting the exception escape.
            if (CanObtain == null) return true;
            try { return CanObtain(item); } catch (Exception) { return false; }
        }

        public bool Supplies(string item) => Available(item) > 0 || Obtainable(item);
    }
}
