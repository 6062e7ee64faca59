using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Runs a door round: asks for the colliders within a radius and picks the best door.
    /// A full buffer may have dropped the nearest door, so the radius is halved (never below
    /// the minimum) and the round asked again. Example: radius 48, minimum 6 and a buffer that
    /// fills at 48 and 24 ask at 48, 24 and 12, and pick from the 12 m answer.
    /// </summary>
    public static class DungeonDoorSearch
    {
        public static bool Search<T>(ref T round, float radius, float minimum, out string note)
            where T : struct, IDoorRound
        {
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f || round.Capacity < 1)
            {
                note = "no door search: radius or buffer is not usable";
                return false;
            }
            if (float.IsNaN(minimum) || minimum <= 0f || minimum > radius) minimum = radius;

            float current = radius;
            while (true)
            {
                int count = Math.Max(0, Math.Min(round.Ask(current), round.Capacity));
                bool full = count >= round.Capacity;
                if (!full || current <= minimum)
                {
                    bool found = round.Pick(count);
                    note = (found ? "door found within " : "no door within ") + current.ToString("0.#") + " m"
                        + (full ? " (buffer full)" : "");
                    return found;
                }
                current = Math.Max(minimum, current * 0.5f);
            }
        }
    }
}
