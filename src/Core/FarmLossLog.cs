namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>A plant the plot lost, where, and what may have taken it.</summary>
    public readonly struct FarmLoss
    {
        public readonly double Time;
        public readonly float X, Z;
        public readonly string Sapling;
        public readonly string Creature;

        /// <summary>What it records. Unknown when the cause cannot be named, which is the common case.</summary>
        public readonly FarmLossCause Cause;

        public FarmLoss(double time, float x, float z, string sapling, FarmLossCause cause, string creature)
        {
            Time = time;
            X = x;
            Z = z;
            Sapling = sapling;
            Cause = cause;
            Creature = creature;
        }
    }

    public readonly struct FarmCreatureSighting
    {
        public readonly string Name;
        public readonly float X;
        public readonly float Z;
        public readonly bool Wild;

        /// <summary>
        /// A creature seen near the plot. Whether it is wild decides whether it could have
        /// taken anything: a tamed animal never explains a row of missing plants.
        /// </summary>
        public FarmCreatureSighting(string name, float x, float z, bool wild)
        {
            Name = name;
            X = x;
            Z = z;
            Wild = wild;
        }
    }

    /// <summary>
    /// The last rows the plot lost, with a cause worth naming where one can be named. Capped,
    /// because nothing here should grow without bound between runs.
    /// </summary>
    public sealed class FarmLossLog
    {
        /// <summary>
        /// Once 32 losses are held, each new one pushes out the oldest.
        /// </summary>
        public const int Capacity = 32;
        public const float AnimalRange = 10f;

        /// <summary>
        /// How many animal losses it takes before enclosing the plot is worth suggesting. One can
        /// be a fluke; more than one is a pattern, and a fence is what a pattern needs.
        /// </summary>
        public const int FenceAfterAnimalLosses = 2;

        private readonly List<FarmLoss> losses = new List<FarmLoss>();

        public IReadOnlyList<FarmLoss> Losses => this.losses;
        public int Count => this.losses.Count;
        /// <summary>
        /// Counted over the capped window, so old animal losses age out and the fence advice can
        /// stop.
        /// </summary>
        public int Animals => this.losses.Count(l => l.Cause == FarmLossCause.Animal);

        /// <summary>
        /// Animal when a wild creature stood close enough to have taken the row; otherwise Unknown.
        /// The creature nearest the row wins.
        /// </summary>
        public static FarmLoss Classify(double now, FarmPoint plant, string sapling, IEnumerable<FarmCreatureSighting> creatures)
        {
            FarmCreatureSighting? best = null;
            float bestRange = float.MaxValue;

            foreach (FarmCreatureSighting creature in creatures)
            {
                // Tamed creatures are never blamed, however close they stand.
                if (!creature.Wild)
                {
                    continue;
                }

                float dx = creature.X - plant.X;
                float dz = creature.Z - plant.Z;
                // Horizontal distance only; height is ignored. dx 6 and dz 8 gives 10, which still
                // counts because the test is <=.
                float range = (float)Math.Sqrt(dx * dx + dz * dz);
                // Strict <, so on equal ranges the first wild creature seen keeps the blame.
                if (range <= AnimalRange && (!best.HasValue || range < bestRange))
                {
                    best = creature;
                    bestRange = range;
                }
            }

            if (best.HasValue)
            {
                return new FarmLoss(now, plant.X, plant.Z, sapling, FarmLossCause.Animal, best.Value.Name);
            }

            // An unknown cause stores "" rather than null, which keeps the GroupBy over Creature
            // free of nulls.
            return new FarmLoss(now, plant.X, plant.Z, sapling, FarmLossCause.Unknown, "");
        }

        public void Record(FarmLoss loss)
        {
            this.losses.Add(loss);
            // Record adds one loss at a time, so removing one is enough to keep the list at
            // Capacity or below.
            if (this.losses.Count > Capacity)
            {
                this.losses.RemoveAt(0);
            }
        }

        /// <summary>Fences wanted: only when animals keep taking rows and the plot is not enclosed.</summary>
        public bool FenceRecommended(bool fenced) => !fenced && this.Animals >= FenceAfterAnimalLosses;

        /// <summary>Which side animal losses cluster on, measured from the plot's center.</summary>
        public ArchSide? DominantSide(FarmPoint center)
        {
            List<FarmLoss> animals = this.losses.Where(l => l.Cause == FarmLossCause.Animal).ToList();
            if (animals.Count == 0)
            {
                return null;
            }

            // Mean offset of animal losses from the center. Losses at (+4,+1) and (-2,+1) give dx
            // 1 and dz 1; that tie goes to the north/south branch. All zero gives South.
            float dx = animals.Average(l => l.X - center.X);
            float dz = animals.Average(l => l.Z - center.Z);
            return Math.Abs(dx) > Math.Abs(dz)
                ? dx > 0f ? ArchSide.East : ArchSide.West
                : dz > 0f ? ArchSide.North : ArchSide.South;
        }

        public string Text(FarmPoint center, Func<string, string> template, Func<ArchSide, string> sideName, bool fenced)
        {
            string Format(string key, params object[] args)
            {
                try
                {
                    return string.Format(CultureInfo.InvariantCulture, template(key), args);
                }
                catch (FormatException)
                {
                    return template(key);
                }
            }

            // "" when nothing was lost, so a caller can append the result unconditionally.
            if (this.losses.Count == 0)
            {
                return "";
            }

            // Creatures with the most losses come first; equal counts are ordered by name,
            // ordinal.
            List<string> animals = this.losses
                .Where(l => l.Cause == FarmLossCause.Animal)
                .GroupBy(l => l.Creature)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key + " " + g.Count().ToString(CultureInfo.InvariantCulture))
                .ToList();

            // With 5 losses of which 3 are animal, this reads "wild animals: …; cause not seen 2".
            // The unknown part appears only when some losses are not animal.
            string cause = animals.Count == 0
                ? Format("farm.loss.unknown", this.losses.Count)
                : Format("farm.loss.animals", string.Join(", ", animals))
                  + (this.losses.Count > this.Animals ? "; " + Format("farm.loss.unknown", this.losses.Count - this.Animals) : "");

            string text = Format("farm.loss.report", this.losses.Count, cause);

            ArchSide? side = this.DominantSide(center);
            if (side.HasValue)
            {
                text += Format("farm.loss.side", sideName(side.Value));
            }

            if (this.FenceRecommended(fenced))
            {
                text += Format("farm.loss.fence");
            }

            return text;
        }
    }
}
