using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What one scan of the surroundings found: ground cells, doors, loot and enemies. The lists
    /// are reused; Clear empties them between ticks.
    /// </summary>
    public sealed class DungeonSense
    {
        /// <summary>A scan ran this tick; without it the lists say nothing.</summary>
        public bool Scanned;
        /// <summary>The scan was cut short by its budget.</summary>
        public bool Incomplete;
        public readonly List<SensedCell> Cells = new List<SensedCell>();
        public readonly List<SensedDoor> Doors = new List<SensedDoor>();
        public readonly List<SensedLoot> Loot = new List<SensedLoot>();
        public readonly List<SensedEnemy> Enemies = new List<SensedEnemy>();

        public void Clear()
        {
            Scanned = false;
            Incomplete = false;
            Cells.Clear();
            Doors.Clear();
            Loot.Clear();
            Enemies.Clear();
        }
    }
}
