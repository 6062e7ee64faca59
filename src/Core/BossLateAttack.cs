namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One attack of a late boss: its name and kind, its damage by type (blunt, slash, pierce,
    /// fire, frost, lightning, poison, spirit), its own range, the AI's range band and interval,
    /// the prefab it spawns or fires, and its angle (NaN when not known).
    /// </summary>
    public sealed class BossLateAttack
    {
        public BossLateAttack(string name, BossLateAttackKind kind, float blunt, float slash, float pierce, float fire,
            float frost, float lightning, float poison, float spirit, float range, float aiRange, float aiRangeMin,
            float aiInterval, string spawn, float angle)
        {
            Name = name ?? "";
            Kind = kind;
            Damage = new[] { blunt, slash, pierce, fire, frost, lightning, poison, spirit };
            Range = range;
            AiRange = aiRange;
            AiRangeMin = aiRangeMin;
            AiInterval = aiInterval;
            Spawn = spawn ?? "";
            Angle = angle;
        }

        public string Name { get; }
        public BossLateAttackKind Kind { get; }
        /// <summary>Damage by type, in the order of the profile's Resist.</summary>
        public float[] Damage { get; }
        public float Range { get; }
        public float AiRange { get; }
        public float AiRangeMin { get; }
        public float AiInterval { get; }
        public string Spawn { get; }
        public float Angle { get; }

        /// <summary>The attack itself deals damage (what it spawns is not counted).</summary>
        public bool Damaging
        {
            get
            {
                foreach (float part in Damage) { if (part > 0f) return true; }
                return false;
            }
        }

        /// <summary>The AI starts this attack at that distance: inside its range band.</summary>
        public bool StartsAt(float distance) => distance >= AiRangeMin && distance <= AiRange;
    }
}
