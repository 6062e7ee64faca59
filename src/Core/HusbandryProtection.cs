namespace Altarex.Valheim.LivingCompanion.Core
{
    using System.Collections.Generic;

    /// <summary>
    /// A thing that can spoil an animal's day, positioned on the ground: the simulation takes
    /// coordinates and never reads a game object.
    /// </summary>
    public readonly struct CreatureNear
    {
        public CreatureNear(long id, float x, float z, bool hostile, bool tamed, bool dead, bool targetsAnimal)
        {
            this.Id = id;
            this.X = x;
            this.Z = z;
            this.Hostile = hostile;
            this.Tamed = tamed;
            this.Dead = dead;
            this.TargetsAnimal = targetsAnimal;
        }

        public long Id { get; }

        public float X { get; }

        public float Z { get; }

        public bool Hostile { get; }

        public bool Tamed { get; }

        public bool Dead { get; }

        /// <summary>
        /// Its own target is the animal.
        /// </summary>
        public bool TargetsAnimal { get; }
    }

    /// <summary>
    /// Whether the pawn may strike a creature: never a tame one, and one being tamed only when it
    /// attacked recently.
    /// </summary>
    public static class HusbandryCombatRules
    {
        /// <summary>
        /// A tamed creature is never a target. A wild one not being tamed always is. One being
        /// tamed is a target only if it attacked recently.
        /// </summary>
        public static bool MayTarget(bool tamed, bool beingTamed, bool recentAttacker)
        {
            return !tamed && (!beingTamed || recentAttacker);
        }
    }

    public static class HusbandryProtection
    {
        /// <summary>
        /// How near the animal a hostile that does not target it still counts as a threat.
        /// </summary>
        public const float Radius = 15f;

        /// <summary>
        /// The threats an animal has to defend against, those targeting it first, then nearest first.
        /// </summary>
        public static List<long> Threats(in AnimalReading animal, IReadOnlyList<CreatureNear> others)
        {
            List<(long id, bool own, float distance)> inRange = new List<(long, bool, float)>();
            if (others != null)
            {
                foreach (CreatureNear o in others)
                {
                    // The animal itself may appear among the others; its own id is skipped.
                    if (o.Dead || o.Tamed || !o.Hostile || o.Id == animal.Id)
                    {
                        continue;
                    }

                    float d = TamingRules.Distance(o.X, o.Z, animal.X, animal.Z);
                    // A creature that targets the animal counts at any distance. Others count only
                    // within Radius.
                    if (!o.TargetsAnimal && d > Radius)
                    {
                        continue;
                    }

                    inRange.Add((o.Id, o.TargetsAnimal, d));
                }
            }

            // Creatures targeting the animal come first, then the rest by distance, ascending.
            // List.Sort is unstable, so equal distances have no fixed order.
            inRange.Sort((a, b) => a.own != b.own ? (a.own ? -1 : 1) : a.distance.CompareTo(b.distance));

            // A null or empty input gives an empty list, never null.
            List<long> ids = new List<long>(inRange.Count);
            foreach ((long id, bool own, float distance) in inRange)
            {
                ids.Add(id);
            }

            return ids;
        }
    }
}
