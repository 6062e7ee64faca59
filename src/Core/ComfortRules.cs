/*
 * Computes a comfort level from shelter and nearby comfort pieces and builds timing on it. Ttl
 * turns a level into a duration, Refresh decides whether a new duration replaces a running one,
 * and Gain compares two places by calling Level for each.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct ComfortPiece
    {
        public int Group { get; }
        public int Comfort { get; }
        public string Name { get; }

        public ComfortPiece(int group, int comfort, string name)
        {
            Group = group;
            Comfort = comfort;
            Name = name ?? "";
        }
    }

    /// <summary>
    /// Уровень уюта: единица снаружи, под укрытием ещё единица и лучший предмет каждой группы;
    /// одноимённые предметы подряд не складываются.
    /// </summary>
    public static class ComfortRules
    {
        public const float Radius = 10f;

        /// <summary>
        /// Outdoors the level is always 1; sheltered it is 2 plus the pieces. Sorting by group,
        /// then comfort descending, puts each group's best piece first, so later pieces of a
        /// nonzero group are skipped; group 0 pieces all count unless the piece just before has the
        /// same name. Example: c (group 0, 1), a (group 1, 2), b (group 1, 1) gives 2 + 1 + 2 = 5.
        /// </summary>
        public static int Level(bool inShelter, IReadOnlyList<ComfortPiece> pieces)
        {
            int level = 1;
            if (!inShelter) { return level; }
            level++;
            if (pieces == null || pieces.Count == 0) { return level; }
            List<ComfortPiece> sorted = new List<ComfortPiece>(pieces);
            sorted.Sort((x, y) =>
            {
                if (x.Group != y.Group) { return x.Group.CompareTo(y.Group); }
                if (x.Comfort != y.Comfort) { return y.Comfort.CompareTo(x.Comfort); }
                return string.CompareOrdinal(y.Name, x.Name);
            });
            for (int i = 0; i < sorted.Count; i++)
            {
                ComfortPiece piece = sorted[i];
                if (i > 0)
                {
                    ComfortPiece previous = sorted[i - 1];
                    if ((piece.Group != 0 && piece.Group == previous.Group)
                        || string.Equals(piece.Name, previous.Name, StringComparison.Ordinal))
                    {
                        continue;
                    }
                }
                level += piece.Comfort;
            }
            return level;
        }

        public static float Ttl(float baseTtl, float perLevel, int level)
        {
            // Example: base 60, perLevel 30 and level 3 give 120; any level of 1 or less gives the
            // base.
            return baseTtl + (Math.Max(1, level) - 1) * perLevel;
        }

        /// <summary>Новый срок принимается, только если он длиннее оставшегося.</summary>
        public static bool Refresh(float ttl, float elapsed, float newTtl, out float nextTtl, out float nextElapsed)
        {
            // Example: ttl 100 with elapsed 70 leaves 30, so a new ttl of 40 is taken and elapsed
            // restarts at 0. A NaN new ttl compares false and keeps the old pair.
            float remaining = ttl - elapsed;
            if (newTtl > remaining)
            {
                nextTtl = newTtl;
                nextElapsed = 0f;
                return true;
            }
            nextTtl = ttl;
            nextElapsed = elapsed;
            return false;
        }

        public static int Gain(bool hereShelter, IReadOnlyList<ComfortPiece> here, bool thereShelter, IReadOnlyList<ComfortPiece> there)
        {
            return Level(thereShelter, there) - Level(hereShelter, here);
        }
    }
}
