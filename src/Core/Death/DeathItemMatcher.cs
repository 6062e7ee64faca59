namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// Decides whether an item that appeared near a drop belongs to the
    /// commander's own death at that drop.
    /// </summary>
    public static class DeathItemMatcher
    {
        /// <summary>How close in time the spawn must be to the drop.</summary>
        public const long WindowTicks = 300000000L;

        /// <summary>
        /// Whether a spawn of <paramref name="prefab"/> at <paramref name="stack"/>
        /// delivered on <paramref name="spawnTicks"/> corresponds to this drop,
        /// found <paramref name="distanceFromDrop"/> metres from it.
        /// </summary>
        public static bool Matches(DeathIncident incident, string prefab, int stack, long spawnTicks,
            float distanceFromDrop, out DeathItem item)
        {
            item = null;
            // A zero or negative tick value counts as unrecorded and never matches.
            if (incident == null || prefab == null || stack < 1
                || incident.DropWorldTicks <= 0 || spawnTicks <= 0) return false;
            // Items may lie up to 8 m beyond the recorded drop radius.
            if (float.IsNaN(distanceFromDrop) || float.IsInfinity(distanceFromDrop)
                || distanceFromDrop < 0f
                || distanceFromDrop > incident.DropRadius + 8f) return false;
            // Spawns before or after the drop are both accepted, measured as an absolute
            // difference.
            long delta = spawnTicks > incident.DropWorldTicks
                ? spawnTicks - incident.DropWorldTicks : incident.DropWorldTicks - spawnTicks;
            if (delta > WindowTicks) return false;

            // An honest match has to account for the whole stack, not merely name
            // the prefab.
            int remaining = 0;
            DeathItem first = null;
            foreach (var entry in incident.Items)
            {
                // Prefabs are compared by exact ordinal equality. One prefab may be split over
                // several entries, and their remainders are summed.
                if (entry.Prefab != prefab || entry.Remaining <= 0) continue;
                remaining += entry.Remaining;
                if (first == null) first = entry;
            }
            if (first == null || stack > remaining) return false;
            // The first entry is returned even when the stack spans several. Example: remainders 3
            // and 4 with stack 6 match and return the entry holding 3.
            item = first;
            return true;
        }
    }
}
