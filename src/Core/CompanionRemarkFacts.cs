using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One look at the companion for the unprompted remarks: health, ammo, night, beaten bosses and found entrances.</summary>
    public struct CompanionRemarkFacts
    {
        public bool Alive;
        public bool Deliverable;
        public bool Muted;
        public float HealthFraction;
        /// <summary>The alerts already tell of low health, so the remark stays quiet.</summary>
        public bool AlertsCoverHealth;
        public bool HasRanged;
        public bool RangedIsCrossbow;
        public int Ammo;
        public bool NightKnown;
        public bool Night;
        /// <summary>Null when not known; then the boss remark neither fires nor forgets.</summary>
        public IReadOnlyCollection<string> DefeatedKeys;
        public IReadOnlyList<RemarkPlace> Entrances;
    }
}
